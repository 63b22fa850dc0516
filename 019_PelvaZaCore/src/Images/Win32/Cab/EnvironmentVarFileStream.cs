using System;
using System.IO;

namespace PelvaZa.Core.Images.Win32.Cab
{
    /// <summary>
    /// A FileStream whose path may hold %VARIABLE% references; they are expanded before the
    /// file is opened.
    /// </summary>
    public class EnvironmentVarFileStream : FileStream
    {
        public EnvironmentVarFileStream(string sPath, FileMode mode, FileAccess access, FileShare share)
            : base(Environment.ExpandEnvironmentVariables(sPath), mode, access, share)
        {
        }
    }
}
