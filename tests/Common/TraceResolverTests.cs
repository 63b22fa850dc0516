using System.Linq;
using TelvoVex.Common.Debugger.Logs;
using Xunit;

namespace Braretro.Tests.Common;

public class TraceResolverTests
{
    static TraceFieldValue Field(LogTrace trace, string name)
    {
        return trace.Fields.Single(f => f.Name == name).Value;
    }

    [Fact]
    public void ALogLinesAccessMaskAndInformationClassResolveToTheirNames()
    {
        var trace = TraceResolver.Resolve(LogTrace.Parse(
            "func:NtCreateFile, access:0x80120089, share:0x3, handle:0x1a4, name:\"C:\\a.txt\""));

        var access = Field(trace, "access");
        Assert.Equal(0x80120089u, access.Value);
        // The file rights and the standard rights are named together, each once.
        Assert.Equal("FILE_READ_DATA, FILE_READ_EA, FILE_READ_ATTRIBUTES, READ_CONTROL, SYNCHRONIZE, GENERIC_READ", access.Text);
        Assert.Equal("FILE_SHARE_READ, FILE_SHARE_WRITE", Field(trace, "share").Text);
        Assert.Equal(0x1a4ul, Field(trace, "handle").Value);
        Assert.Equal("\"C:\\a.txt\"", Field(trace, "name").Value);

        var info = TraceResolver.Resolve(LogTrace.Parse("func:NtQueryInformationFile, class:0x22, status:0x0"));
        Assert.Equal("FileNetworkOpenInformation", Field(info, "class").Text);
        var value = TraceResolver.Resolve(LogTrace.Parse("func:NtQueryValueKey, class:0x2"));
        Assert.Equal("KeyValuePartialInformation", Field(value, "class").Text);
        var obj = TraceResolver.Resolve(LogTrace.Parse("func:NtQueryObject, class:0x1"));
        Assert.Equal("ObjectNameInformation", Field(obj, "class").Text);
    }

    [Fact]
    public void BitsWithoutANameAndValuesWithoutAMatchAreShownAsSuch()
    {
        var trace = TraceResolver.Resolve(LogTrace.Parse("func:NtOpenKey, access:0x400019"));
        Assert.Equal("KEY_QUERY_VALUE, KEY_ENUMERATE_SUB_KEYS, KEY_NOTIFY, 0x400000", Field(trace, "access").Text);

        var cls = TraceResolver.Resolve(LogTrace.Parse("func:NtQuerySystemInformation, class:0xffff"));
        Assert.Equal("Unknown", Field(cls, "class").Text);

        var code = TraceResolver.Resolve(LogTrace.Parse("func:NtFsControlFile, code:0x00090028"));
        Assert.Contains("Device Type: FILE_DEVICE_FILE_SYSTEM", Field(code, "code").Description);
        Assert.Contains("Method: METHOD_BUFFERED", Field(code, "code").Description);
    }
}
