// Stand-in for the native snapshot scanner, which is not part of this repository. 006's NativeHost
// starts it as `SnapshotScanner.exe server` and writes one command a line in UTF-16, its arguments
// quoted as the Windows C runtime splits them. Each reply is UTF-16 lines, as NativeHost reads them:
//   GetDirectories|GetFiles DIR       -> count, then one full path a line
//   GetSubKeyNames KEY                -> count, then one subkey name a line
//   GetValues KEY                     -> count, then one value block each
//   GetValue KEY NAME                 -> one value block
//   GetDirectoryInfo PATH             -> file info block
//   CopyFileAndHash SOURCE TARGET     -> 1, the MD5 of the copied bytes in hex, a file info block
// On a Unix host a backslash in a file path parts folders, as on Windows. A count of -1 means the
// scanner could not answer (missing folder or key, unknown command; also GetShortcutLinkTarget, as
// installer shortcuts need msi.dll). A file info block is 4, the
// attributes, then the creation, last access and last write times as UTC file times, in the order
// NativeHost hands them to HostFileInfo. A value block is 1, the name, the type (REG_SZ, ...) and
// the data: a number for REG_DWORD/REG_QWORD, else its bytes in hex (strings in UTF-16). Keys are
// named by their full hive (HKEY_CURRENT_USER\...); under Mono the registry is Mono's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SnapshotScanner
{
    public static class Program
    {
        static TextWriter _out;

        public static int Main(string[] args)
        {
            if (args.Length != 1 || args[0] != "server")
            {
                Console.Error.WriteLine("usage: SnapshotScanner server");
                return 1;
            }
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new UnicodeEncoding(false, false)) { AutoFlush = true });
            var input = new StreamReader(Console.OpenStandardInput(), Encoding.Unicode);
            _out = new StreamWriter(Console.OpenStandardOutput(), new UnicodeEncoding(false, false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                var argv = SplitCommandLine(line);
                try
                {
                    Answer(argv);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("{0}: {1}", line, e.Message);
                    _out.WriteLine(-1);
                }
                _out.Flush();
            }
            return 0;
        }

        static void Answer(List<string> argv)
        {
            string command = argv.Count > 0 ? argv[0] : "";
            string path = argv.Count > 1 ? argv[1] : "";
            switch (command)
            {
                case "GetDirectories":
                    WriteList(Directory.GetDirectories(FilePath(path)));
                    break;
                case "GetFiles":
                    WriteList(Directory.GetFiles(FilePath(path)));
                    break;
                case "GetDirectoryInfo":
                    WriteInfo(FilePath(path));
                    break;
                case "CopyFileAndHash":
                    path = FilePath(path);
                    byte[] hash;
                    using (var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var target = File.Create(FilePath(argv[2])))
                    using (var md5 = MD5.Create())
                    using (var hashing = new CryptoStream(target, md5, CryptoStreamMode.Write))
                    {
                        source.CopyTo(hashing);
                        hashing.FlushFinalBlock();
                        hash = md5.Hash;
                    }
                    _out.WriteLine(1);
                    _out.WriteLine(Hex(hash));
                    WriteInfo(path);
                    break;
                case "GetSubKeyNames":
                    using (var key = OpenKey(path))
                        WriteList(key.GetSubKeyNames());
                    break;
                case "GetValues":
                    using (var key = OpenKey(path))
                    {
                        var names = key.GetValueNames();
                        _out.WriteLine(names.Length);
                        foreach (var name in names) WriteValue(key, name);
                    }
                    break;
                case "GetValue":
                    using (var key = OpenKey(path))
                    {
                        if (!key.GetValueNames().Contains(argv[2], StringComparer.OrdinalIgnoreCase)) throw new ArgumentException("no value " + argv[2]);
                        WriteValue(key, argv[2]);
                    }
                    break;
                default:
                    throw new NotSupportedException("unsupported command");
            }
        }

        /// <summary>File paths come in Windows form: on a Unix host a backslash parts folders too.</summary>
        static string FilePath(string path)
        {
            return Path.DirectorySeparatorChar == '/' ? path.Replace('\\', '/') : path;
        }

        static void WriteList(string[] items)
        {
            _out.WriteLine(items.Length);
            foreach (var item in items) _out.WriteLine(item);
        }

        static void WriteInfo(string path)
        {
            var info = File.Exists(path) ? (FileSystemInfo)new FileInfo(path) : new DirectoryInfo(path);
            if (!info.Exists) throw new FileNotFoundException("not found", path);
            _out.WriteLine(4);
            _out.WriteLine((int)info.Attributes);
            _out.WriteLine(info.CreationTimeUtc.ToFileTimeUtc());
            _out.WriteLine(info.LastAccessTimeUtc.ToFileTimeUtc());
            _out.WriteLine(info.LastWriteTimeUtc.ToFileTimeUtc());
        }

        static void WriteValue(RegistryKey key, string name)
        {
            var kind = key.GetValueKind(name);
            var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            _out.WriteLine(1);
            _out.WriteLine(name);
            switch (kind)
            {
                case RegistryValueKind.DWord:
                    _out.WriteLine("REG_DWORD");
                    _out.WriteLine((int)value);
                    break;
                case RegistryValueKind.QWord:
                    _out.WriteLine("REG_QWORD");
                    _out.WriteLine((long)value);
                    break;
                case RegistryValueKind.String:
                case RegistryValueKind.ExpandString:
                    _out.WriteLine(kind == RegistryValueKind.String ? "REG_SZ" : "REG_EXPAND_SZ");
                    _out.WriteLine(Hex(Encoding.Unicode.GetBytes((string)value)));
                    break;
                case RegistryValueKind.MultiString:
                    _out.WriteLine("REG_MULTI_SZ");
                    _out.WriteLine(Hex(Encoding.Unicode.GetBytes(string.Concat(((string[])value).Select(s => s + "\0")) + "\0")));
                    break;
                default:
                    _out.WriteLine("REG_BINARY");
                    _out.WriteLine(Hex(value as byte[] ?? new byte[0]));
                    break;
            }
        }

        static RegistryKey OpenKey(string keyPath)
        {
            int separator = keyPath.IndexOf('\\');
            string hive = separator < 0 ? keyPath : keyPath.Substring(0, separator);
            RegistryKey root;
            switch (hive.ToUpperInvariant())
            {
                case "HKEY_CURRENT_USER": root = Registry.CurrentUser; break;
                case "HKEY_LOCAL_MACHINE": root = Registry.LocalMachine; break;
                case "HKEY_CLASSES_ROOT": root = Registry.ClassesRoot; break;
                case "HKEY_USERS": root = Registry.Users; break;
                default: throw new ArgumentException("unknown hive " + hive);
            }
            if (separator < 0) return root;
            var key = root.OpenSubKey(keyPath.Substring(separator + 1), false);
            if (key == null) throw new ArgumentException("no key " + keyPath);
            return key;
        }

        static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Splits a line as the Windows C runtime splits a command line: blanks part arguments
        /// outside quotes; 2n backslashes before a quote give n and the quote opens or closes,
        /// 2n+1 give n and a literal quote; other backslashes stay as they are.
        /// </summary>
        static List<string> SplitCommandLine(string line)
        {
            var argv = new List<string>();
            var arg = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '\\')
                {
                    int n = 0;
                    while (i < line.Length && line[i] == '\\') { n++; i++; }
                    if (i < line.Length && line[i] == '"')
                    {
                        arg.Append('\\', n / 2);
                        if (n % 2 == 1) arg.Append('"'); else quoted = !quoted;
                    }
                    else
                    {
                        arg.Append('\\', n);
                        i--;
                    }
                    any = true;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if ((c == ' ' || c == '\t') && !quoted)
                {
                    if (any) argv.Add(arg.ToString());
                    arg.Clear();
                    any = false;
                }
                else
                {
                    arg.Append(c);
                    any = true;
                }
            }
            if (any) argv.Add(arg.ToString());
            return argv;
        }
    }
}
