using System.IO;
using Braretro.Common.Utility.Delta;
using Xunit;

namespace Braretro.Tests.Utility;

public class EditScriptTests
{
    private static byte[] Saved(EditScript script)
    {
        var stream = new MemoryStream();
        script.Save(new BinaryWriter(stream));
        return stream.ToArray();
    }

    // Two scripts saved back to back, as a delta package holds them, load back item for item
    // through the stream constructor; saving the loaded scripts again gives the same bytes.
    [Fact]
    public void SavedScriptsLoadBackThroughTheStreamConstructor()
    {
        var script = new EditScript();
        script.Add(new EditScriptItem(5000000000L, 300));
        script.Add(new EditScriptItem(new byte[] { 1, 2, 3, 4, 5 }));
        var saved = Saved(script);
        var empty = Saved(new EditScript());

        var stream = new MemoryStream();
        stream.Write(saved, 0, saved.Length);
        stream.Write(empty, 0, empty.Length);
        stream.Position = 0;

        Assert.Equal(saved, Saved(new EditScript(stream)));
        Assert.Equal(empty, Saved(new EditScript(stream)));
        Assert.Equal(stream.Length, stream.Position);
    }
}
