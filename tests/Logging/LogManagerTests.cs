using System;
using System.IO;
using Braretro.Common.Logging;
using Braretro.Common.Utility;
using Xunit;

namespace Braretro.Tests.Logging;

public class LogManagerTests
{
    [Fact]
    public void WritesTracesAtOrAboveItsLevelToALogFile()
    {
        using (var dir = new TempDirectory())
        {
            string path;
            using (var log = new LogManager(LogManager.LogMode.File, dir.TempPath, "test"))
            {
                log.Level = LogManager.TraceLevel.Info;
                log.Trace(LogManager.TraceLevel.Error, "failed to open {0}", "a.svm");
                log.Trace(LogManager.TraceLevel.INFO, "literal {braces}");
                log.Trace(LogManager.TraceLevel.Debug, "too detailed");
                path = log.LogFilePath;
            }

            Assert.Equal(dir.TempPath, Path.GetDirectoryName(path));
            string text = File.ReadAllText(path);
            Assert.Contains("Error", text);
            Assert.Contains("failed to open a.svm", text);
            Assert.Contains("literal {braces}", text);
            Assert.DoesNotContain("too detailed", text);
        }
    }

    [Fact]
    public void GarbageCollectDeletesOnlyOldLogs()
    {
        using (var dir = new TempDirectory())
        using (var log = new LogManager(LogManager.LogMode.File, dir.TempPath, "test"))
        {
            string old = Path.Combine(dir.TempPath, "old.log");
            File.WriteAllText(old, "0123456789");
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-10));
            log.Trace(LogManager.TraceLevel.Info, "current");

            var result = log.GarbageCollect(DateTime.UtcNow.AddDays(-7));

            Assert.Equal(1, result.Count);
            Assert.Equal(10, result.Size);
            Assert.Equal(1, result.Remaining);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(log.LogFilePath));
        }
    }
}
