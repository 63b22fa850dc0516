using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PelvaZa.Config;
using TelvoVex.UI.Interop;
using TelvoVex.UI.Merge;
using Xunit;

namespace Braretro.Tests.UI;

[Collection("Display")]
public class FormMergeArchitectureTests : IDisposable
{
    // One architecture's project: its startup file and its own build of app.exe.
    const string Xappl = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Configuration version=""10.18"">
  <StartupFiles>
    <StartupFile node=""@APPDIR@\app.exe"" tag=""app"" commandLine="""" default=""True"" architecture=""{0}"" />
  </StartupFiles>
  <Layers>
    <Layer name=""Default"">
      <Filesystem>
        <Directory name=""@APPDIR@"" isolation=""Full"" noSync=""False"">
          <File name=""app.exe"" isolation=""Full"" source=""{1}"" />
        </Directory>
      </Filesystem>
    </Layer>
  </Layers>
</Configuration>";

    readonly string _dir = Path.Combine(Path.GetTempPath(), "mergetest_" + Guid.NewGuid().ToString("N"));
    readonly FileDialogs.OpenFileMethod _openFile = FileDialogs.OpenFile;
    readonly FileDialogs.SaveFileMethod _saveFile = FileDialogs.SaveFile;

    public FormMergeArchitectureTests() { Directory.CreateDirectory(_dir); }

    public void Dispose()
    {
        FileDialogs.OpenFile = _openFile;
        FileDialogs.SaveFile = _saveFile;
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    string WriteConfig(string name, TargetArchitecture architecture, string exeText)
    {
        string exe = Path.Combine(_dir, name + ".bin");
        File.WriteAllText(exe, exeText);
        string xappl = Path.Combine(_dir, name + ".xappl");
        File.WriteAllText(xappl, string.Format(Xappl, architecture, exe));
        var config = new Configuration();
        config.Load(xappl);
        config.VirtualMachine.TargetArchitecture = architecture;
        config.Save(xappl);
        return xappl;
    }

    static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true).Single();

    /// <summary>
    /// Plays the user on the dialogs that open over the form: each tick hands every other open
    /// form to answer. After half a minute it gives up and cancels the form, so no test hangs.
    /// </summary>
    // Mono lists a message box only as the active form, not among the open forms.
    static List<Form> Others(Form form) =>
        Application.OpenForms.Cast<Form>().Concat(new[] { Form.ActiveForm }).Where(f => f != null && f != form).Distinct().ToList();

    static Timer User(Form form, Action<Form> answer)
    {
        var timer = new Timer { Interval = 100 };
        var started = DateTime.Now;
        timer.Tick += (s, e) =>
        {
            foreach (Form other in Others(form))
                answer(other);
            if (DateTime.Now - started > TimeSpan.FromSeconds(30))
            {
                timer.Stop();
                foreach (Form other in Others(form))
                    other.Close();
                form.DialogResult = DialogResult.Abort;
            }
        };
        timer.Start();
        return timer;
    }

    [Fact]
    public void MergesX86AndX64ConfigurationsIntoOne()
    {
        string x86 = WriteConfig("x86", TargetArchitecture.x86, "MZ-x86");
        string x64 = WriteConfig("x64", TargetArchitecture.x64, "MZ-x64");
        string merged = Path.Combine(_dir, "out", "app");
        // The user picks both inputs and the output in the file dialogs.
        var picks = new Queue<string>(new[] { x86, x64 });
        FileDialogs.OpenFile = (owner, title, filters, path) => picks.Dequeue();
        FileDialogs.SaveFile = (owner, title, filters, path) => merged;

        bool enabledBefore = true, enabledAfter = false;
        using (var form = new FormMergeArchitecture())
        using (User(form, other =>
            {
                // The progress dialog stays open when the merge is done, until Close.
                var close = other.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Close");
                close?.PerformClick();
            }))
        {
            form.Shown += (s, e) =>
            {
                Find<Button>(form, "browse32").PerformClick();
                Find<Button>(form, "browse64").PerformClick();
                // Merge waits for all three paths.
                enabledBefore = Find<Button>(form, "buttonMerge").Enabled;
                Find<Button>(form, "buttonBrowse").PerformClick();
                enabledAfter = Find<Button>(form, "buttonMerge").Enabled;
                // Leaving the output box gives the name its extension.
                Find<TextBox>(form, "textBoxMergePath").Focus();
                Find<TextBox>(form, "textBoxPath32").Focus();
                Find<Button>(form, "buttonMerge").PerformClick();
            };
            Assert.Equal(DialogResult.OK, form.ShowDialog());
            Assert.NotNull(form.Config);
        }
        Assert.False(enabledBefore);
        Assert.True(enabledAfter);

        string mergedPath = merged + ".xappl";
        var result = new Configuration();
        result.Load(mergedPath);
        Assert.Equal(TargetArchitecture.AnyCpu, result.VirtualMachine.TargetArchitecture);
        Assert.Equal(Path.GetDirectoryName(mergedPath), result.OutputLocation);
        Assert.Equal(new[] { "Default", "x86_Default", "x64_Default" }, result.Layers.Select(l => l.Name).ToArray());
        Assert.Equal(OSArchitecture.x86, ((LayerOSArchitectureCondition)result.Layers["x86_Default"].Condition).Architecture);
        Assert.Equal(OSArchitecture.x64, ((LayerOSArchitectureCondition)result.Layers["x64_Default"].Condition).Architecture);
        Assert.Equal("MZ-x86", new StreamReader(result.Layers["x86_Default"].Filesystem.GetFile(@"@APPDIR@\app.exe").CreateStream()).ReadToEnd());
        Assert.Equal("MZ-x64", new StreamReader(result.Layers["x64_Default"].Filesystem.GetFile(@"@APPDIR@\app.exe").CreateStream()).ReadToEnd());
        // One startup entry for both architectures.
        StartupFile startup = result.StartupFiles.Single();
        Assert.Equal(TargetArchitecture.AnyCpu, startup.Architecture);
        Assert.True(startup.Default);
    }

    [Fact]
    public void MissingInputWarnsAndKeepsTheDialogOpen()
    {
        string x64 = WriteConfig("x64", TargetArchitecture.x64, "MZ-x64");
        string merged = Path.Combine(_dir, "merged.xappl");
        bool warned = false, openAfterWarning = false;
        using (var form = new FormMergeArchitecture())
        {
            // The warning is closed as soon as it shows; a tick later the dialog must still be open.
            bool warnedBefore = false;
            var timer = User(form, other => { warned = true; other.Close(); });
            timer.Tick += (s, e) =>
            {
                if (warnedBefore && Others(form).Count == 0 && form.DialogResult != DialogResult.Abort)
                {
                    timer.Stop();
                    openAfterWarning = form.Visible;
                    form.DialogResult = DialogResult.Cancel;
                }
                warnedBefore = warned;
            };
            form.Shown += (s, e) =>
            {
                Find<TextBox>(form, "textBoxPath32").Text = Path.Combine(_dir, "missing.xappl");
                Find<TextBox>(form, "textBoxPath64").Text = x64;
                Find<TextBox>(form, "textBoxMergePath").Text = merged;
                Find<Button>(form, "buttonMerge").PerformClick();
            };
            Assert.Equal(DialogResult.Cancel, form.ShowDialog());
            timer.Dispose();
            Assert.Null(form.Config);
        }
        Assert.True(warned);
        Assert.True(openAfterWarning);
        Assert.False(File.Exists(merged));
    }
}
