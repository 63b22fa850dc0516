/*
 * Creates a uniquely named folder under a root directory (the system temp path by default) and
 * deletes it with all its contents on Dispose. Attributes of every file inside are first reset to
 * Normal so that read-only files do not block the recursive delete. Errors during that cleanup are
 * swallowed.
 */
using System;
using System.IO;

namespace Braretro.Common.Utility;

public class TempDirectory : IDisposable
{
    private string _sTempPath;

    public TempDirectory() : this(Path.GetTempPath())
    {
        
    }
    public TempDirectory(string sFileRoot)
    {
        try
        {
            if (!Directory.Exists(sFileRoot))
            {
                Directory.CreateDirectory(sFileRoot);
            }
        }
        catch (Exception)
        {
        }
        var iTempName = new Random().Next();
        int iCounter = 0;
        // The name is a random number with a counter appended: 1234 gives "12340", then "12341" if
        // that folder already exists.
        _sTempPath = Path.Combine(sFileRoot, iTempName.ToString() + iCounter);
        while (Directory.Exists(_sTempPath))
        {
            iCounter++;
            _sTempPath = Path.Combine(sFileRoot, iTempName.ToString() + iCounter);
        }
        Directory.CreateDirectory(_sTempPath);
    }

    /// <summary>Uses sPath itself as the temporary folder, creating it when missing.</summary>
    protected TempDirectory(string sPath, bool bExactPath)
    {
        _sTempPath = sPath;
        Directory.CreateDirectory(_sTempPath);
    }


    public string TempPath
    {
        get { return _sTempPath; }
    }

    public void Dispose()
    {
        try
        {
            // This must run before the delete so that the attribute resets come first.
            UnprotectDirectory(_sTempPath);
            Directory.Delete(_sTempPath, true);
        }
        catch (Exception)
        {
        }
    }


    ///<summary>
    ///  Set all files below a root directory to 'Normal' attributes.
    ///</summary>
    public static void UnprotectDirectory(string sPath)
    {
        // Any failure, such as a folder that has vanished, ends the walk at this level without
        // raising an error.
        try
        {
            var sFiles = Directory.GetFiles(sPath);
            foreach (var file in sFiles)
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }

            var sDirectories = Directory.GetDirectories(sPath);
            foreach (var dir in sDirectories)
            {
                UnprotectDirectory(dir);
            }
        }
        catch (Exception)
        {
        }
    }
}
