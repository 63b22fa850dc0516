// Stand-in for the Windows Script Host object model interop types (IWshRuntimeLibrary), as the
// type library importer declares them: COM interfaces with their GUIDs and the WshShell coclass.
// Only the members the importers call are declared; they are dispatched by DISPID, so the COM
// objects behind them are Windows's own (wshom.ocx).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShortcut
    {
        [DispId(0)] string FullName { get; }
        [DispId(1000)] string Arguments { get; set; }
        [DispId(1001)] string Description { get; set; }
        [DispId(1003)] string IconLocation { get; set; }
        [DispId(1005)] string TargetPath { get; set; }
        [DispId(1006)] int WindowStyle { get; set; }
        [DispId(1007)] string WorkingDirectory { get; set; }
        [DispId(2001)] void Save();
    }

    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWshShell3
    {
        [DispId(1002)] [return: MarshalAs(UnmanagedType.IDispatch)] object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
    }

    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090"), CoClass(typeof(WshShellClass))]
    public interface WshShell : IWshShell3
    {
    }

    [ComImport, Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"), ClassInterface(ClassInterfaceType.None)]
    public class WshShellClass : IWshShell3, WshShell
    {
        [DispId(1002)]
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        public virtual extern object CreateShortcut([In, MarshalAs(UnmanagedType.BStr)] string PathLink);
    }
}
