using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Braretro.Common.Utility;
using PelvaZa.Config;
using TelvoVex.UI.Wizard;
using TelvoVex.UI.Wizard.Import;
using TelvoVex.UI.Wizard.Snapshot;
using Xunit;

namespace Braretro.Tests.StudioUI;

[Collection("Display")]
public class WizardTests
{
    static T Find<T>(Control parent, string name) where T : Control
    {
        return (T)parent.Controls.Find(name, true).Single();
    }

    [Fact]
    public void TheImportWizardStepsForwardAlongTheChosenSourceAndBackAlongThePathTaken()
    {
        using var tmp = new TempDirectory();
        var package = Path.Combine(tmp.TempPath, "app.appv");
        File.WriteAllText(package, "");
        using var form = new WizardForm("ImportWizard");
        using var wizard = new ImportWizard(form);
        form.Wizard = wizard;
        var back = Find<Button>(form, "WizardBack");
        var next = Find<Button>(form, "WizardNext");

        var typePage = form.CurrentPage;
        Assert.IsType<StepSelectImportType>(typePage);
        Assert.False(back.Enabled);
        Assert.Equal("Next >", next.Text);

        Find<RadioButton>(typePage, "radioButtonTypeLocalRepository").Checked = true;
        Assert.True(form.Next());
        Assert.IsType<StepSelectFromLocalRepository>(form.CurrentPage);
        Assert.True(back.Enabled);
        form.Back();
        Assert.Same(typePage, form.CurrentPage);

        Find<RadioButton>(typePage, "radioButtonTypeFile").Checked = true;
        Assert.True(form.Next());
        var filePage = form.CurrentPage;
        Assert.IsType<StepSelectPackageIni>(filePage);
        Find<TextBox>(filePage, "textBoxConfig").Text = package;
        Assert.True(form.Next());
        Assert.IsType<StepSelectOutputFolder>(form.CurrentPage);
        Assert.Equal(".appv", wizard.FileExt);
        Assert.Equal(package, wizard.PackagePath);

        // Back retraces the pages shown, not the pages built.
        form.Back();
        Assert.Same(filePage, form.CurrentPage);
        form.Back();
        Assert.Same(typePage, form.CurrentPage);
        Assert.False(back.Enabled);
    }

    [Fact]
    public void APackageFileChosenAfterARepositoryImageIsTheOneImported()
    {
        using var tmp = new TempDirectory();
        var package = Path.Combine(tmp.TempPath, "app.appv");
        File.WriteAllText(package, "");
        using var form = new WizardForm("ImportWizard");
        using var wizard = new ImportWizard(form);
        form.Wizard = wizard;
        // What the hub or local repository page leaves when the user then goes back to the type page.
        wizard.RepoImageId = "acme/tools:1.2";

        Find<RadioButton>(form.CurrentPage, "radioButtonTypeFile").Checked = true;
        Assert.True(form.Next());
        Find<TextBox>(form.CurrentPage, "textBoxConfig").Text = package;
        Assert.True(form.Next());

        Assert.IsType<StepSelectOutputFolder>(form.CurrentPage);
        Assert.True(string.IsNullOrEmpty(wizard.RepoImageId));
        Assert.Equal(package, wizard.PackagePath);
    }

    [Fact]
    public void AWizardWithoutPagesClosesAsSoonAsItIsShown()
    {
        using var form = new WizardForm("HideWizard");
        using var wizard = new PostSnapConfigWizard(form, new ConfigOnlyApp(new Configuration()));
        form.Wizard = wizard;
        using var guard = new Timer { Interval = 15000 };
        guard.Tick += (s, e) => form.Close();
        guard.Start();

        Assert.Null(wizard.StartPage);
        Assert.Equal(DialogResult.OK, form.ShowDialog());
    }

    [Fact]
    public void TheWin10RuleMovesTheUcrtFilesOfASnapshotWithoutWinSxSManifests()
    {
        var config = new Configuration();
        var fs = config.Layers.ActiveLayer.Filesystem;
        fs.GetDir("@SYSTEM@").GetFile("ucrtbase.dll", true);
        fs.GetDir(@"@WINDIR@\WinSxS\amd64_microsoft-windows-ucrt_10.0", true);
        using var form = new WizardForm("PostSnapWizard");

        using var wizard = new PostSnapConfigWizard(form, new ConfigOnlyApp(config));

        var moved = config.Layers.Single(l => l.Name == "Pre-Win10-System-Files").Filesystem;
        Assert.NotNull(moved.GetFile(@"@SYSTEM@\ucrtbase.dll"));
        Assert.NotNull(moved.GetDir(@"@WINDIR@\WinSxS\amd64_microsoft-windows-ucrt_10.0"));
        Assert.Null(fs.GetFile(@"@SYSTEM@\ucrtbase.dll"));
    }
}
