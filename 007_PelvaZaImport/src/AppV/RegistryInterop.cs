using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Braretro.Common.Utility;

namespace PelvaZa.Import.AppV
{
  [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1401:PInvokesShouldNotBeVisible")
  , System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1060:MovePInvokesToNativeMethodsClass")
  , System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Interoperability", "CA1060:MovePInvokesToNativeMethodsClass", Justification = "This is our native methods class")]
  public class RegistryInterop
  {
    public const UInt32 HKEY_LOCAL_MACHINE = 0x80000002;

    /// <summary>
    /// Set only after both privileges are enabled; a failed attempt is retried on the next call.
    /// </summary>
    private static Boolean _gotPrivileges;

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "RegLoadKey")]
    public static extern int RegLoadKey(UInt32 hKey, String lpSubKey, String lpFile);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "RegUnLoadKey")]
    public static extern int RegUnLoadKey(UInt32 hKey, String lpSubKey);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern Int32 RegQueryValueEx(
        SafeRegistryHandle hKey,
        String lpValueName,
        Int32[] lpReserved,
        out Int32 lpType,
        StringBuilder lpData,
        ref Int32 lpcbData);

    private static Boolean _GetPrivileges()
    {
      // Restore is needed to load or unload hives and backup to read keys regardless of their
      // ACLs.
      if (!TokenPrivileges.EnablePrivilege("SeRestorePrivilege"))
      {
        return false;
      }

      if (!TokenPrivileges.EnablePrivilege("SeBackupPrivilege"))
      {
        return false;
      }

      _gotPrivileges = true;
      return true;
    }

    public static Boolean Load(String hiveSubkey, String file)
    {
      if (!_gotPrivileges && !_GetPrivileges())
      {
        return false;
      }

      // Hives are always mounted under HKEY_LOCAL_MACHINE, which is what the importer's root regex
      // expects.
      Int32 win32Error = RegistryInterop.RegLoadKey(RegistryInterop.HKEY_LOCAL_MACHINE, hiveSubkey, file);

      if (win32Error != 0)
      {
        String errorMsg = new Win32Exception(win32Error).Message;
        ImportLog.LogWarning(ImportResources.UnableToLoadRegistryFormat, win32Error, errorMsg);
        return false;
      }

      return true;
    }

    public static Boolean Unload(String hiveSubkey)
    {
      if (!_gotPrivileges && !_GetPrivileges())
      {
        return false;
      }

      Int32 win32Error = RegistryInterop.RegUnLoadKey(RegistryInterop.HKEY_LOCAL_MACHINE, hiveSubkey);

      if (win32Error != 0)
      {
        String errorMsg = new Win32Exception(win32Error).Message;
        ImportLog.LogWarning(ImportResources.UnableToUnloadRegistryFormat, win32Error, errorMsg);
        return false;
      }

      return true;
    }

    /// <summary>
    /// The safe storage handle needs enough size to store the registry value type.  To retrieve the data, Interop
    /// retrieves the size of the data and then creates enough space to store the value.  Unfortunately, when we enter
    /// backup/restore mode these two methods of getting the value do not return exactly the same size, resulting in a
    /// failure with a errorResult.  The only way to retrieve the data in this case is to provide a large enough buffer
    /// (that the value size function requests) and to call RegQueryValueEx directly.
    /// </summary>
    public static Boolean QueryValueEx(
      SafeRegistryHandle handle,
      String valueName,
      out Int32 valueType,
      out StringBuilder value)
    {
      // valueType is assigned by the native call in the loop; on the early return it is set to -1.
      value = null;
      if (!_gotPrivileges && !_GetPrivileges())
      {
        valueType = -1;
        return false;
      }

      // Starts at 1024 and doubles on ERROR_MORE_DATA: 1024, 2048, 4096, 8192, 16384, then 32768
      // ends the loop and returns false.
      Int32 capacity = 1024;

      do
      {
        StringBuilder valueBuffer = new StringBuilder(capacity);

        // Passes the builder capacity as the size; the API treats lpcbData as a byte count.
        Int32 valueBufferSize = valueBuffer.Capacity;

        //Get string space using registry value (as Unicode, using wide characters)
        //Buffer : Receives the value's data or type REG_BINARY, REG_MULTI_SZ, REG_SZ
        //This function will return ERROR_SUCCESS, ERROR_MORE_DATA, or ERROR_INVALID_PARAMETER
        Int32 win32Error = RegistryInterop.RegQueryValueEx(handle, valueName, null, out valueType, valueBuffer, ref valueBufferSize);

        //Check buffer status
        if (win32Error == 0xEA) // ERROR_MORE_DATA
        {
          //Double the capacity and try again
          capacity = capacity * 2;
          // continue in a do-while jumps to the condition check, so the size limit still applies.
          continue;
        }

        if (win32Error != 0)
        {
          String errorMsg = new Win32Exception(win32Error).Message;
          ImportLog.LogWarning(ImportResources.UnableToQueryRegistryFormat, win32Error, errorMsg);
          return false;
        }

        value = valueBuffer;
        return true;
      } while (capacity <= 16384);

      return false;
    }
  }
}
