/*
 * Copies or renames a registry subkey under one parent key. RenameSubKey is a CopyKey followed by
 * deleting the source tree, so the old key is removed only after the copy reports success. CopyKey
 * returns false when the source is missing or the new name already exists. It never merges into an
 * existing key, and it recursively copies values and subkeys.
 */
namespace Braretro.Cmd
{
using Microsoft.Win32;

public static class RegistryUtils
{
    public static bool RenameSubKey(RegistryKey parentKey, string subKeyName, string newSubKeyName)
    {
        if (!CopyKey(parentKey, subKeyName, newSubKeyName))
        {
            return false;
        }
        // Reached only when the copy succeeded; a failed copy leaves the source key untouched.
        parentKey.DeleteSubKeyTree(subKeyName);
        return true;
    }

    public static bool CopyKey(RegistryKey parentKey, string keyNameToCopy, string newKeyName)
    {
        using (var destinationKey = parentKey.OpenSubKey(keyNameToCopy))
        {
            if (destinationKey == null)
            {
                // Could not find the key to copy
                return false;
            }
            // This probe only checks for existence and is disposed at once; CreateSubKey below
            // opens the key used for writing.
            using (var target = parentKey.OpenSubKey(newKeyName))
            {
                if (target != null)
                {
                    // Target key already exists
                    return false;
                }
            }

            using (var target = parentKey.CreateSubKey(newKeyName))
            {
                RecurseCopyKey(destinationKey, target);
            }
        }
        return true;
    }

    private static void RecurseCopyKey(RegistryKey sourceKey, RegistryKey destinationKey)
    {
        // copy all the values
        foreach (var valueName in sourceKey.GetValueNames())
        {
            // Reading without expansion keeps an expandable string such as "%TEMP%\x" literal.
            // Together with its value kind from the next line, the copy keeps both the text and
            // the type.
            var objValue = sourceKey.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            var valKind = sourceKey.GetValueKind(valueName);
            destinationKey.SetValue(valueName, objValue, valKind);
        }

        // For Each subKey 
        // Create a new subKey in destinationKey 
        // Call myself 
        foreach (var sourceSubKeyName in sourceKey.GetSubKeyNames())
        {
            // Each level opens the source child and creates the matching destination child before
            // recursing, so recursion depth equals the depth of the tree.
            using (var sourceSubKey = sourceKey.OpenSubKey(sourceSubKeyName))
            {
                using (var destSubKey = destinationKey.CreateSubKey(sourceSubKeyName))
                {
                    RecurseCopyKey(sourceSubKey, destSubKey);
                }
            }
        }
    }
}
}
