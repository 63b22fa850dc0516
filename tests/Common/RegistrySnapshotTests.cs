using System;
using System.IO;
using System.Linq;
using System.Xml;
using Braretro.Common.Utility;
using Microsoft.Win32;
using PelvaZa.Config;
using TelvoVex.Common.Logging;
using TelvoVex.Common.Snapshot;
using Xunit;

namespace Braretro.Tests.Common;

public class RegistrySnapshotTests : IDisposable
{
    readonly string _sub = @"Software\snaptest-" + Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(_sub, false);
    }

    [Fact]
    public void DeltaAgainstASavedSnapshotHoldsChangedAndNewValues()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(_sub))
        {
            key.SetValue("same", "kept");
            key.SetValue(@"dir\changed", 1);
        }
        var logger = new LogManager(LogManager.LogMode.None);
        var settings = new SnapshotSettings(logger);
        settings.RegistryRoots.Add(@"@HKCU@\" + _sub);
        var before = new RegistrySnapshot(settings, logger, new Progress());
        using (var host = new ManagedHost())
            before.TakeSnapshot(host);

        // The before state goes through its saved XML form, as the studio keeps it between runs.
        var text = new StringWriter();
        using (var writer = new XmlTextWriter(text))
        {
            writer.WriteStartElement("Registry");
            before.SaveToXml(writer);
            writer.WriteEndElement();
        }
        var loaded = new RegistrySnapshot(settings, logger, new Progress());
        using (var reader = new XmlTextReader(new StringReader(text.ToString())))
        {
            reader.MoveToContent();
            loaded.LoadFromXml(reader);
        }

        using (var key = Registry.CurrentUser.OpenSubKey(_sub, true))
        {
            key.SetValue(@"dir\changed", 2);
            key.SetValue("new", "v");
        }
        var after = new RegistrySnapshot(settings, logger, new Progress());
        using (var host = new ManagedHost())
            after.TakeSnapshot(host);

        var recipe = new Configuration();
        after.ComputeDelta(loaded, recipe);

        var names = recipe.Layers.DefaultLayer.Registry.GetKey(@"@HKCU@\" + _sub).Items.Select(v => v.Name).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { @"dir\changed", "new" }, names);
    }
}
