using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PelvaZa.Core.Images.Win32.Msi
{
    /// <summary>
    /// P/Invoke declarations of the Windows Installer functions these wrappers call (msi.dll).
    /// </summary>
    public static class MsiDll
    {
        public const int ERROR_MORE_DATA = 234;
        public const int ERROR_NO_MORE_ITEMS = 259;

        /// <summary>
        /// The MSIDBOPEN_* persist modes of MsiOpenDatabase.
        /// </summary>
        public enum MsidbOPEN
        {
            ReadOnly = 0,
            Transact = 1,
            Direct = 2,
            Create = 3,
            CreateDirect = 4
        }

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiOpenDatabaseW")]
        public static extern int MsiOpenDatabase(string szDatabasePath, IntPtr szPersist, out IntPtr phDatabase);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiDatabaseOpenViewW")]
        public static extern int MsiDatabaseOpenView(IntPtr hDatabase, string szQuery, out IntPtr phView);

        [DllImport("msi.dll")]
        public static extern int MsiViewExecute(IntPtr hView, IntPtr hRecord);

        [DllImport("msi.dll")]
        public static extern int MsiViewFetch(IntPtr hView, out IntPtr phRecord);

        [DllImport("msi.dll")]
        public static extern int MsiViewClose(IntPtr hView);

        [DllImport("msi.dll")]
        public static extern int MsiCloseHandle(IntPtr hAny);

        [DllImport("msi.dll")]
        public static extern IntPtr MsiCreateRecord(int cParams);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiRecordGetStringW")]
        public static extern int MsiRecordGetString(IntPtr hRecord, int iField, StringBuilder szValueBuf, ref int pcchValueBuf);

        [DllImport("msi.dll")]
        public static extern int MsiRecordGetInteger(IntPtr hRecord, int iField);

        [DllImport("msi.dll")]
        public static extern uint MsiRecordDataSize(IntPtr hRecord, int iField);

        [DllImport("msi.dll")]
        public static extern int MsiRecordReadStream(IntPtr hRecord, int iField, byte[] szDataBuf, ref int pcbDataBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiRecordSetStringW")]
        public static extern int MsiRecordSetString(IntPtr hRecord, int iField, string szValue);

        [DllImport("msi.dll")]
        public static extern int MsiRecordSetInteger(IntPtr hRecord, int iField, int iValue);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiRecordSetStreamW")]
        public static extern int MsiRecordSetStream(IntPtr hRecord, int iField, string szFilePath);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiGetSummaryInformationW")]
        public static extern int MsiGetSummaryInformation(IntPtr hDatabase, string szDatabasePath, int uiUpdateCount, ref IntPtr phSummaryInfo);

        [DllImport("msi.dll")]
        public static extern int MsiSummaryInfoGetPropertyCount(IntPtr hSummaryInfo, ref int puiPropertyCount);

        /// <summary>
        /// szValueBuf is filled in place: a Unicode string is passed to the function pinned.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiSummaryInfoGetPropertyW")]
        public static extern int MsiSummaryInfoGetProperty(IntPtr hSummaryInfo, int uiProperty, ref uint puiDataType, ref int piValue,
            out System.Runtime.InteropServices.ComTypes.FILETIME pftValue, string szValueBuf, ref int pcchValueBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode, EntryPoint = "MsiSummaryInfoSetPropertyW")]
        public static extern int MsiSummaryInfoSetProperty(IntPtr hSummaryInfo, uint uiProperty, uint uiDataType, int iValue,
            ref System.Runtime.InteropServices.ComTypes.FILETIME pftValue, string szValue);

        [DllImport("msi.dll")]
        public static extern int MsiSummaryInfoPersist(IntPtr hSummaryInfo);

        [DllImport("msi.dll")]
        public static extern int MsiDatabaseCommit(IntPtr hDatabase);

        /// <summary>
        /// Makes the 8.3 short name the File and Shortcut tables keep before a '|': letters and
        /// digits only, upper case, a base over 8 characters cut to 6 plus "~1", the extension
        /// to 3. "My Program.config" gives "MYPROG~1.CON".
        /// </summary>
        public static string CreateDosFilename(string sFilename)
        {
            string sBase = new string(Path.GetFileNameWithoutExtension(sFilename).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            string sExt = new string(Path.GetExtension(sFilename).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
            if (sBase.Length > 8)
                sBase = sBase.Substring(0, 6) + "~1";
            if (sExt.Length > 3)
                sExt = sExt.Substring(0, 3);
            return sExt.Length == 0 ? sBase : sBase + "." + sExt;
        }
    }
}
