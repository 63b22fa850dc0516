/*
 * Implements IHost by forwarding each directory, file and registry query to a separate scanner
 * process, exchanging one line at a time over its redirected standard input and output. Each
 * public method first sends one command line through ScannerReader and then reads the reply. The
 * reply is usually a count line followed by that many value lines, and a negative count means
 * failure and yields null. ScannerReader starts the scanner on first use from a copy in a
 * temporary directory, starts it again whenever it has exited, and kills it on a read failure.
 * Replies are matched to requests only by their order, so every command must be followed by
 * reading its whole reply before the next command is sent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Braretro.Common.Shared;
using Braretro.Common.Utility;
using PelvaZa.Config;
using TelvoVex.Common.Logging;

namespace TelvoVex.Common.Snapshot
{
    public class NativeHost : IHost, IDisposable
    {
        LogManager _logger;
        ScannerReader _scanner;

        /// <summary>
        /// A null logger falls back to LogManager.Current, and creating the reader does not start
        /// the scanner yet.
        /// </summary>
        public NativeHost( LogManager logger )
        {
            _logger = logger;
            if ( _logger == null )
            {
                _logger = LogManager.Current;
            }
            _scanner = new ScannerReader( _logger );
        }

        #region IDisposable Members

        /// <summary>
        /// Stops the scanner if it is still running and disposes its temporary directory.
        /// </summary>
        public void Dispose()
        {
            _scanner.Dispose();
        }

        #endregion

        #region IHost Members

        public IEnumerable<string> GetDirectories( string dirPath )
        {
            // The trailing backslash is trimmed, so "C:\Data\" is sent as "C:\Data".
            _scanner.SendCommand( "GetDirectories", dirPath.TrimEnd( '\\' ) );
            // The reply is a count line, then one line per subdirectory. A negative count gives
            // null, which FileSnapshot treats as nothing to walk.
            int numberParams = _scanner.ReadInt();
            if ( numberParams < 0 )
            {
                return null;
            }
            var directories = new List<string>();
            for ( int i = 0 ; i < numberParams ; i++ )
            {
                directories.Add( _scanner.ReadString() );
            }
            return directories;
        }

        public HostFileInfo GetDirectoryInfo( string dirPath )
        {
            // The reply is the file-info block that _ReadFileInfo parses, or a negative count,
            // which gives null.
            _scanner.SendCommand( "GetDirectoryInfo", dirPath.TrimEnd( '\\' ) );
            return _ReadFileInfo();
        }

        public IEnumerable<string> GetFiles( string dirPath )
        {
            _scanner.SendCommand( "GetFiles", dirPath.TrimEnd( '\\' ) );
            // The reply has the same shape as in GetDirectories: a count, then one file path per
            // line.
            int numberParams = _scanner.ReadInt();
            if ( numberParams < 0 )
            {
                return null;
            }
            var files = new List<string>();
            for ( int i = 0 ; i < numberParams ; i++ )
            {
                files.Add( _scanner.ReadString() );
            }
            return files;
        }

        public HostFile CopyFileAndHash( string source, string target )
        {
            _scanner.SendCommand( "CopyFileAndHash", source, target );
            // A successful copy reports a count of exactly 1, followed by a hex hash line and then
            // a complete file-info block with its own count. Any other non-negative count throws.
            int numberParams = _scanner.ReadInt();
            if ( numberParams < 0 )
            {
                return null;
            }
            if ( numberParams != 1 )
            {
                throw new ArgumentException( "Invalid output for CopyFileAndHash" );
            }
            // The hash arrives as one base-16 line, which ReadBytes decodes.
            byte[] hash = _scanner.ReadBytes();
            HostFileInfo info = _ReadFileInfo();
            return new HostFile() { Hash = hash, Info = info };
        }

        public IEnumerable<string> GetSubKeyNames( string keyPath )
        {
            _scanner.SendCommand( "GetSubKeyNames", keyPath );
            // The reply is a count followed by one subkey name per line.
            int numberParams = _scanner.ReadInt();
            if ( numberParams < 0 )
            {
                return null;
            }
            var subKeys = new List<string>();
            for ( int i = 0 ; i < numberParams ; i++ )
            {
                subKeys.Add( _scanner.ReadString() );
            }
            return subKeys;
        }

        public IEnumerable<HostValue> GetValues( string keyPath )
        {
            _scanner.SendCommand( "GetValues", keyPath );
            // Each of the counted entries is a full value record read by _ReadHostValue. A record
            // with a negative existence flag is dropped, so the list can be shorter than the
            // count.
            int numberParams = _scanner.ReadInt();
            if ( numberParams < 0 )
            {
                return null;
            }
            var keyValues = new List<HostValue>();
            for ( int i = 0 ; i < numberParams ; i++ )
            {
                HostValue value = _ReadHostValue( keyPath );
                if ( value != null )
                {
                    keyValues.Add( value );
                }
            }
            return keyValues;
        }

        public HostValue GetValue( string keyPath, string valueName )
        {
            _scanner.SendCommand( "GetValue", keyPath, valueName );
            // Unlike the list calls, this reply has no count line and starts directly with the
            // existence flag, and a negative flag yields null.
            return _ReadHostValue( keyPath );
        }

        public string GetShortcutLinkTarget( string linkPath )
        {
            _scanner.SendCommand( "GetShortcutLinkTarget", linkPath );
            // A found target is exactly one line. A negative count yields null, and any other
            // count throws.
            int numberParams = _scanner.ReadInt();
            if ( numberParams < 0 )
            {
                return null;
            }
            if ( numberParams != 1 )
            {
                throw new ArgumentException( "Invalid output for GetShortcutLinkTarget" );
            }
            return _scanner.ReadString();
        }

        #endregion

        #region Private Methods

        private HostFileInfo _ReadFileInfo()
        {
            // The block is a count that must be 4, then the attribute int and three long fields,
            // read in that fixed order.
            int numberParams = _scanner.ReadInt();
            if ( numberParams < 0 )
            {
                return null;
            }
            if ( numberParams != 4 )
            {
                throw new ArgumentException( "Invalid output for GetDirectoryInfo" );
            }
            // The attribute number is cast straight to FileAttributes, so for example 16 becomes
            // Directory.
            int attr = _scanner.ReadInt();
            long time = _scanner.ReadLong();
            long size = _scanner.ReadLong();
            long lastAccessTime = _scanner.ReadLong();
            return new HostFileInfo( (FileAttributes)attr, DateTime.FromFileTimeUtc( time ), DateTime.FromFileTimeUtc( lastAccessTime ), DateTime.FromFileTimeUtc( size ) );
        }

        private HostValue _ReadHostValue( string keyPath )
        {
            // The record holds an existence flag, the value name, a type name such as REG_DWORD,
            // and then data whose line format depends on the type.
            int exists = _scanner.ReadInt();
            if ( exists < 0 )
            {
                return null;
            }
            string name = _scanner.ReadString();
            RegistryValueKind kind = _RegValueTypeFromString( _scanner.ReadString() );
            object value = null;
            // For a type name that maps to Unknown, no data line is read and the value stays null.
            switch ( kind )
            {
            case RegistryValueKind.DWord:
                value = _scanner.ReadInt();
                break;
            case RegistryValueKind.QWord:
                value = _scanner.ReadLong();
                break;
            case RegistryValueKind.Binary:
                value = _scanner.ReadBytes();
                break;
            case RegistryValueKind.String:
            case RegistryValueKind.ExpandString:
                {
                    // Text data is hex-encoded UTF-16LE, passed through
                    // RegImporter.EnsureStringIsEvenBytes, decoded, and trimmed of trailing NULs.
                    // For example, "410042000000" gives the bytes 41 00 42 00 00 00, which decode
                    // to "AB" plus a NUL and end as "AB".
                    byte[] bytes = RegImporter.EnsureStringIsEvenBytes( _scanner.ReadBytes() );
                    value = Encoding.Unicode.GetString( bytes ).TrimEnd( '\0' );
                }
                break;
            case RegistryValueKind.MultiString:
                {
                    byte[] bytes = _scanner.ReadBytes();
                    // Multi-string data is decoded from hex and split by
                    // RegImporter.SplitMultiStrings into a string array.
                    value = RegImporter.SplitMultiStrings( bytes ).ToArray();
                }
                break;
            }
            return new HostValue( name, kind, value );
        }

        private RegistryValueKind _RegValueTypeFromString( string data )
        {
            // Matching is case-insensitive through ToUpper, so "reg_sz" maps to String. Any
            // unlisted name, REG_NONE included, maps to Unknown.
            switch ( data.ToUpper() )
            {
            case "REG_BINARY":
                return RegistryValueKind.Binary;
            case "REG_QWORD":
                return RegistryValueKind.QWord;
            case "REG_DWORD":
                return RegistryValueKind.DWord;
            case "REG_SZ":
                return RegistryValueKind.String;
            case "REG_EXPAND_SZ":
                return RegistryValueKind.ExpandString;
            case "REG_MULTI_SZ":
                return RegistryValueKind.MultiString;
            default:
                return RegistryValueKind.Unknown;
            }
        }

        #endregion

        #region Reader

        /// <summary>
        /// Owns the scanner process, its input writer and its temporary copy. Each read takes one
        /// line of standard output, and a failure during any read kills a running scanner before
        /// the exception is rethrown.
        /// </summary>
        class ScannerReader : IDisposable
        {
            Process _process;
            StreamWriter _commandWriter;
            string _tempPath;
            TempDirectory _tempDir;
            LogManager _logger;

            public ScannerReader( LogManager logger )
            {
                _logger = logger;
            }

            public void SendCommand( params string[] parameters )
            {
                // The scanner is started, or started again, before every command, so a reset after
                // a failure is recovered on the next call.
                _StartScannerIf();
                string commandLine = Braretro.Common.Shared.Util.ArgvToCommandLine( parameters );
                // Commands are delimited by lines, so a CR or LF inside an argument would split
                // one command into two. Such commands are logged and refused before anything is
                // written.
                if ( commandLine.IndexOfAny( new char[] { '\r', '\n' } ) >= 0 )
                {
                    _logger.Trace( LogManager.TraceLevel.Critical, "Invalid scanner command: {0}", commandLine );
                    throw new InvalidOperationException( "Invalid capture scanner command" );
                }
                try
                {
                    // Flushing sends the line to the scanner at once, because the caller then
                    // blocks waiting to read its reply.
                    _commandWriter.WriteLine( commandLine );
                    _commandWriter.Flush();
                }
                catch ( Exception e )
                {
                    // A write failure is logged and the scanner reset, and the method then returns
                    // normally instead of throwing.
                    _logger.Trace( LogManager.TraceLevel.Critical, "Exception while sending a message to the scanner: {0}", e );
                    _Reset();
                    return;
                }
            }

            public string ReadString()
            {
                try
                {
                    // A null line means the scanner's output has ended, and it is turned into an
                    // exception so callers never receive null.
                    string output = _process.StandardOutput.ReadLine();
                    if ( output == null )
                    {
                        throw new Exception( "Scanner unexpectedly exited" );
                    }
                    return output;
                }
                catch
                {
                    _Reset();
                    throw;
                }
            }

            public int ReadInt()
            {
                try
                {
                    string output = ReadString();
                    // A malformed number makes Int32.Parse throw, and that also resets the
                    // scanner.
                    return Int32.Parse( output );
                }
                catch
                {
                    _Reset();
                    throw;
                }
            }

            public long ReadLong()
            {
                try
                {
                    string output = ReadString();
                    return Int64.Parse( output );
                }
                catch
                {
                    _Reset();
                    throw;
                }
            }

            public byte[] ReadBytes()
            {
                try
                {
                    string output = ReadString();
                    // The line is decoded from base-16 text, two characters per byte.
                    return _ConvertFromBase16String( output );
                }
                catch
                {
                    _Reset();
                    throw;
                }
            }

            #region IDisposable Members

            public void Dispose()
            {
                try
                {
                    // The reset comes first, so a running scanner is killed before its temporary
                    // directory is disposed. Clearing the temp path makes any later start copy the
                    // scanner again.
                    _Reset();
                    if ( _tempDir != null )
                    {
                        _tempDir.Dispose();
                    }
                    _tempDir = null;
                    _tempPath = null;
                }
                catch ( Exception e )
                {
                    // Failures during shutdown are only logged, so Dispose does not throw.
                    _logger.Trace( LogManager.TraceLevel.Medium, "Unable to shutdown snapshot scanner '{0}': {1}", _tempPath, e );
                }
            }

            #endregion

            #region Private Methods

            private void _Reset()
            {
                // Only a process that is still running is killed and cleared. An exited one stays
                // referenced and is replaced when _StartScannerIf next sees that it has exited.
                if ( _process != null && !_process.HasExited )
                {
                    _process.Kill();
                    _process = null;
                    _commandWriter.Dispose();
                    _commandWriter = null;
                }
            }

            private void _StartScannerIf()
            {
                if ( _process != null && !_process.HasExited )
                {
                    return;
                }
                // The scanner executable is copied into a new temporary directory only when no
                // copy exists yet, so restarts reuse the same copy.
                if ( string.IsNullOrEmpty( _tempPath ) || !LongFile.FileExists( _tempPath ) )
                {
                    // Throws when the payload has no scanner, before any temporary directory is
                    // created.
                    if ( !LongFile.FileExists( VirtualPathsEx.SnapshotScannerSourcePath ) )
                    {
                        throw new InvalidOperationException( "Cannot scan without the scanner in the payload" );
                    }
                    _tempDir = new TempDirectory();
                    _tempPath = Path.Combine( _tempDir.TempPath, LongFile.GetFileName( VirtualPathsEx.SnapshotScannerSourcePath ) );
                    LongFile.CopyFile( VirtualPathsEx.SnapshotScannerSourcePath, _tempPath, false );
                }

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = _tempPath;
                // The scanner is started hidden with the "server" argument and all three standard
                // streams redirected. Output and error are read as UTF-16 to match the Unicode
                // writer on its input.
                startInfo.Arguments = "server";
                startInfo.UseShellExecute = false;
                startInfo.StandardOutputEncoding = Encoding.Unicode;
                startInfo.StandardErrorEncoding = Encoding.Unicode;
                startInfo.RedirectStandardError = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardInput = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.CreateNoWindow = true;

                Process process = new Process();
                process.StartInfo = startInfo;
                process.ErrorDataReceived += new DataReceivedEventHandler( process_ErrorDataReceived );
                process.Start();
                // Error output is read asynchronously into the log, so the scanner cannot stall on
                // a full error pipe while this side is blocked reading standard output.
                process.BeginErrorReadLine();
                _process = process;
                // The writer wraps the raw input stream so that commands are written in UTF-16
                // rather than the stream's default encoding.
                _commandWriter = new StreamWriter( _process.StandardInput.BaseStream, Encoding.Unicode );
            }

            private void process_ErrorDataReceived( object sender, DataReceivedEventArgs e )
            {
                if ( e != null && !string.IsNullOrEmpty( e.Data ) )
                {
                    _logger.Trace( LogManager.TraceLevel.Critical, e.Data );
                }
            }

            private byte[] _ConvertFromBase16String( string data )
            {
                // Each byte takes two hex digits, so text of odd length is rejected, and empty
                // text gives an empty array. For example, "0AFF" yields {0x0A, 0xFF}.
                if ( ( data.Length % 2 ) != 0 )
                {
                    throw new ArgumentException( "Corrupt data" );
                }
                byte[] bytes = new byte[ data.Length / 2 ];
                int index = 0;
                int byteIndex = 0;
                while ( index < data.Length )
                {
                    string s = data.Substring( index, 2 );
                    bytes[ byteIndex ] = Convert.ToByte( s, 16 );
                    index += 2;
                    byteIndex++;
                }
                return bytes;
            }

            #endregion
        }

        #endregion
    }
}
