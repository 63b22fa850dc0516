/*
 * Builds processed copies of log files: filtered, normalized, time-resolved, inventory reports,
 * flag lists and delta logs. Most generators combine the source's last write time with their
 * parameters into a hash, and use that hash in the output name in a hidden ".dbg" folder beside
 * the source. An existing file with that name is reused; otherwise the file is written, and a
 * partial output is deleted if processing throws. The normalization rule set is loaded once into a
 * static field and shared by every caller. The compare helpers prepare both sides on a background
 * task, then hand the results to the configured external diff tool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using TelvoVex.Common;
using TelvoVex.Common.Debugger;
using TelvoVex.Common.Debugger.Logs;
using TelvoVex.Common.Logging;
using TelvoVex.UI.Debugger.Search;
using PelvaZa.Config;

namespace TelvoVex.UI.Debugger.Logs
{
	public static class LogsUtil
	{
		/// <summary>
		/// Cached normalization rules; null means they are not loaded yet, and
		/// ReloadNormalizationRules resets the field to null.
		/// </summary>
		static NormalizationRule _normalizationRule;

		/// <summary>
		/// For C:\logs\app.log, postfix ".x.filt" and hash -1, this returns
		/// C:\logs\.dbg\app.4294967295.x.filt.log. The uint cast removes the minus sign. An input
		/// already inside ".dbg" stays there instead of getting a nested ".dbg".
		/// </summary>
		static string _CreateOutputFilePath( string inputLogPath, string postfix, int paramsHash )
		{
			string directory = Path.GetDirectoryName( inputLogPath );
			string name = Path.GetFileNameWithoutExtension( inputLogPath );
			string extension = Path.GetExtension( inputLogPath );
			if( Path.GetFileName( directory ) != ".dbg" )
				directory = Path.Combine( directory, ".dbg" );
			if( !Directory.Exists( directory ) )
			{
				Directory.CreateDirectory( directory ).Attributes = FileAttributes.Hidden | FileAttributes.Directory;
			}

			return Path.Combine( directory, $"{name}.{((uint) paramsHash)}{postfix}{extension}" );
		}

		public static string GenerateFilteredLogFile( string logFilePath, string filterName, IEnumerable<Regex> filters, System.Threading.CancellationToken cancelToken )
		{
			FileInfo file = new FileInfo( logFilePath );
			// Filter patterns are XORed into the write-time hash, so changing the log or the
			// filter set gives a new file name, and the order of the filters does not change it.
			int hash = file.LastWriteTimeUtc.GetHashCode();
			foreach( Regex filter in filters )
			{
				hash ^= filter.ToString().GetHashCode();
			}

			string outputPath = _CreateOutputFilePath( logFilePath, $".{filterName}.filt", hash );

			if( !File.Exists( outputPath ) )
			{
				try
				{
					Filter.Process( logFilePath, outputPath, filters, cancelToken );
				}
				catch
				{
					// The existence check above would treat a half-written file as a finished
					// cache entry, so the output is removed before the exception is rethrown.
					File.Delete( outputPath );
					throw;
				}
			}

			return outputPath;
		}

		public static string GenerateInventoryReport( string logPath, string configPath, bool showFlatList, bool includeStatusCounts, IEnumerable<Regex> filters, System.Threading.CancellationToken cancelToken )
		{
			FileInfo file = new FileInfo( logPath );
			int hash = file.LastWriteTimeUtc.GetHashCode();
			hash ^= showFlatList.GetHashCode();
			// bool hashes are 1 or 0, and the shift keeps the two flags apart: true/true gives
			// 1^2=3, while an unshifted XOR would give 0, the same as false/false.
			hash ^= includeStatusCounts.GetHashCode() << 1;
			if( !string.IsNullOrEmpty( configPath ) )
			{
				// The config path and its write time are part of the name, so editing the config
				// produces a fresh report.
				hash ^= configPath.GetHashCode();
				file = new FileInfo( configPath );
				hash ^= file.LastWriteTimeUtc.GetHashCode();
			}

			// Unlike GenerateFilteredLogFile, filters may be null here.
			if( filters != null )
			{
				foreach( Regex filter in filters )
				{
					hash ^= filter.ToString().GetHashCode();
				}
			}

			string outputPath = _CreateOutputFilePath( logPath, ".inventory", hash );
			if( !File.Exists( outputPath ) )
			{
				try
				{
					Inventory inv = Inventory.Create( logPath, configPath, filters, cancelToken );
					inv.WriteReport( outputPath, showFlatList, includeStatusCounts );
				}
				catch
				{
					File.Delete( outputPath );
					throw;
				}
			}

			return outputPath;
		}

		public static string CompareInventoryReport( Window owner, string leftLogPath, string rightLogPath )
		{
			System.Threading.CancellationTokenSource cancelSource = new System.Threading.CancellationTokenSource();
			string reportPath = null;
			// reportPath stays null unless the background work gets far enough to assign it.
			Util.DoAsync( owner, "Generating inventory comparison report...", () =>
			{
				// Both logs are normalized first, using the rules for their own sandbox paths, so
				// that the two inventories compare normalized text.
				string leftNorm = GenerateNormalizedLogFile( owner, leftLogPath, "inv", _GetNormalizationRules( owner, leftLogPath ), cancelSource.Token );
				string rightNorm = GenerateNormalizedLogFile( owner, rightLogPath, "inv", _GetNormalizationRules( owner, rightLogPath ), cancelSource.Token );
				// Example: a.1.inv.norm.log and b.2.inv.norm.log give
				// a.1.inv.norm.log-b.2.inv.norm.log.inventory in the left file's folder. The
				// hashes in those names make this the cache key for the pair.
				reportPath = System.IO.Path.Combine( System.IO.Path.GetDirectoryName( leftNorm ), System.IO.Path.GetFileName( leftNorm ) + "-" + System.IO.Path.GetFileName( rightNorm ) + ".inventory" );
				if( !System.IO.File.Exists( reportPath ) )
				{
					try
					{
						Inventory leftInv = Inventory.Create( leftNorm, null, null, cancelSource.Token );
						Inventory rightInv = Inventory.Create( rightNorm, null, null, cancelSource.Token );

						LogInventoryComparison comparison = LogInventoryComparison.Compare( leftInv, rightInv );
						comparison.WriteReport( reportPath );
					}
					catch
					{
						File.Delete( reportPath );
						throw;
					}
				}
			}, cancelSource );

			return reportPath;
		}

		/// <summary>
		/// Adds the sandbox-path rule for this log, then the shared rules from
		/// GetNormalizationRule.
		/// </summary>
		static TextFileProcessorRule _GetNormalizationRules( Control owner, string logPath )
		{
			CompositionRule comp = new CompositionRule();
			comp.AddRule( new NormalizeSandboxPathRule( logPath ) );
			comp.AddRule( GetNormalizationRule( owner ) );
			return comp;
		}

		/// <summary>
		/// Returns the cached rules, or loads them from the settings path in a loop. On failure it
		/// logs the error and asks the user. Yes retries the same file. No copies the file to
		/// ".corrupt" and asks again: Cancel rethrows the load error, and OK deletes the file and
		/// loops.
		/// </summary>
		public static NormalizationRule GetNormalizationRule( Control owner )
		{
			if( _normalizationRule != null )
				return _normalizationRule;

			string path = Settings.Current.NormalizationRulesPath;
			for( ;; )
			{
				try
				{
					_normalizationRule = new NormalizationRule( path );
					return _normalizationRule;
				}
				catch( Exception exc )
				{
					LogManager.Current.Trace( LogManager.TraceLevel.Error, "Exception loading sanitizer rules from '{0}': {1}", path, exc );
					if( MessageBox.Show( Window.GetWindow( owner ), "There was an error loading the normalization rules. Check the file and try to reload?\n\n" + path, CommonSettings.DebuggerProductName, MessageBoxButton.YesNo, MessageBoxImage.Hand ) == MessageBoxResult.No )
					{
						string copyPath = path + ".corrupt";
						// Overwrites any earlier ".corrupt" copy.
						System.IO.File.Copy( path, copyPath, true );
						if( MessageBox.Show( Window.GetWindow( owner ), "The default rules will be restored. Check the debugger logs and the saved corrupted file.\n\n" + copyPath, CommonSettings.DebuggerProductName, MessageBoxButton.OKCancel, MessageBoxImage.Information ) == MessageBoxResult.Cancel )
						{
							// A bare throw inside the catch rethrows the original load exception
							// with its stack intact.
							throw;
						}

						System.IO.File.Delete( path );
					}
				}
			}
		}

		public static void ReloadNormalizationRules( Control owner )
		{
			_normalizationRule = null;
			GetNormalizationRule( owner );
		}

		public static string GenerateNormalizedLogFile( Control owner, string logFilePath, string filterName, TextFileProcessorRule additionalFirstRule, System.Threading.CancellationToken cancelToken )
		{
			TextFileProcessorRule normalizationRule = _GetNormalizationRules( owner, logFilePath );
			// The extra rule is wrapped ahead of the normalization rules, and the rule's hash code
			// goes into the output name, so a different rule set gets its own cache file.
			if( additionalFirstRule != null )
				normalizationRule = new CompositionRule( additionalFirstRule, normalizationRule );

			FileInfo file = new FileInfo( logFilePath );
			int hash = file.LastWriteTimeUtc.GetHashCode();
			hash ^= normalizationRule.GetHashCode();

			string outputPath = _CreateOutputFilePath( logFilePath, $".{filterName}.norm", hash );

			if( !File.Exists( outputPath ) )
			{
				try
				{
					TextFileProcessor.Process( logFilePath, outputPath, normalizationRule, cancelToken );
				}
				catch
				{
					File.Delete( outputPath );
					throw;
				}
			}

			return outputPath;
		}

		public static void Compare( Control owner, ILogCompareDocumentControl doc, Func<LogFile, System.Threading.CancellationToken, string> prepareLeft, Func<LogFile, System.Threading.CancellationToken, string> prepareRight, Action onExit = null )
		{
			if( string.IsNullOrEmpty( doc.LeftPath ) || string.IsNullOrEmpty( doc.RightPath ) )
			{
				MessageBox.Show( Window.GetWindow( owner ), "Select logs to compare", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Exclamation );
				return;
			}

			if( string.IsNullOrEmpty( Settings.Current.TextDiffPath ) )
			{
				MessageBox.Show( Window.GetWindow( owner ), "Please specify a text comparison tool path in your options", CommonSettings.DebuggerProductName, MessageBoxButton.OK, MessageBoxImage.Exclamation );
				return;
			}

			System.Threading.CancellationTokenSource cancelSource = new System.Threading.CancellationTokenSource();
			string newLeftPath = null;
			string newRightPath = null;
			// Util.DoAsync returns whether the work finished, and the diff tool starts only in
			// that case; onExit is passed on to the diff call.
			if( Util.DoAsync( owner, "Preparing logs for comparison...", () =>
			{
				newLeftPath = prepareLeft( doc.LeftLogFile, cancelSource.Token );
				newRightPath = prepareRight( doc.RightLogFile, cancelSource.Token );
			}, cancelSource ) )
			{
				Util.DiffTextFiles( newLeftPath, newRightPath, onExit );
			}
		}

		/// <summary>
		/// Asks for a search term; a null result means the dialog was cancelled. Each side is
		/// searched, the matches are written to a temp file, and that file is normalized. The
		/// normalized outputs are kept in the list and deleted when the diff tool exits.
		/// </summary>
		public static void DoSearchCompare( Window owner, ILogCompareDocumentControl doc )
		{
			SearchWindow.SearchTerm term = SearchWindow.ShowDialog( owner, "Logs" );
			if( term == null )
				return;
			
			List<string> files = new List<string>();
			Compare( owner, doc, ( logFile, cancelToken ) =>
			{
				// The temp file is disposed when the lambda ends, but the normalized copy in its
				// ".dbg" folder stays on disk until onExit runs.
				using( Braretro.Common.Utility.TempFile tempFile = new Braretro.Common.Utility.TempFile() )
				{
					SearchUtil.SearchResult resultLeft = SearchUtil.DoSearch( new[] { logFile.Path }, term.Term, term.UseRegEx );
					File.WriteAllText( tempFile.FilePath, resultLeft.Results );

					string result = GenerateNormalizedLogFile( owner, tempFile.FilePath, "search", _GetNormalizationRules( owner, tempFile.FilePath ), cancelToken );
					files.Add( result );

					return result;
				}
			}, ( logFile, cancelToken ) =>
			{
				using( Braretro.Common.Utility.TempFile tempFile = new Braretro.Common.Utility.TempFile() )
				{
					SearchUtil.SearchResult resultLeft = SearchUtil.DoSearch( new[] { logFile.Path }, term.Term, term.UseRegEx );
					File.WriteAllText( tempFile.FilePath, resultLeft.Results );

					string result = GenerateNormalizedLogFile( owner, tempFile.FilePath, "search", _GetNormalizationRules( owner, tempFile.FilePath ), cancelToken );
					files.Add( result );

					return result;
				}
			}, () =>
			{
				files.ForEach( f => File.Delete( f ) );
			} );
		}

		public static string ResolveTime( LogFile log, bool resolveTicksToTimespan, System.Threading.CancellationToken cancelToken )
		{
			FileInfo file = new FileInfo( log.Path );
			// The tick rule's hash code is part of the name, so the resolveTicksToTimespan setting
			// changes it.
			TickConverterRule rule = new TickConverterRule( log, resolveTicksToTimespan );
			int hash = file.LastWriteTimeUtc.GetHashCode();
			hash ^= rule.GetHashCode();

			string outputPath = _CreateOutputFilePath( log.Path, ".time", hash );

			if( !File.Exists( outputPath ) )
			{
				try
				{
					TextFileProcessor.Process( log.Path, outputPath, rule, cancelToken );
				}
				catch
				{
					File.Delete( outputPath );
					throw;
				}
			}

			return outputPath;
		}

		/// <summary>
		/// Tests each bit in turn and adds every set bit as its own enum value, whether or not it
		/// has a name. For example, flags 0x5 gives 0x1 and 0x4. The counters run 32 times for the
		/// uint and 64 times for the ulong.
		/// </summary>
		public static void ResolveVmFlags( uint flags, ulong flagsEx, out List<ConfigStreamerBinary.VmFlag> flagList, out List<ConfigStreamerBinary.VmFlagEx> flagExList )
		{
			flagList = new List<ConfigStreamerBinary.VmFlag>();
			for( uint i = 1, flag = 1; i <= 32; i++, flag <<= 1 )
			{
				if( ( flags & flag ) != 0 )
				{
					flagList.Add( (ConfigStreamerBinary.VmFlag) flag );
				}
			}

			flagExList = new List<ConfigStreamerBinary.VmFlagEx>();
			for( ulong i = 1, flag = 1; i <= 64; i++, flag <<= 1 )
			{
				if( ( flagsEx & flag ) != 0 )
				{
					flagExList.Add( (ConfigStreamerBinary.VmFlagEx) flag );
				}
			}
		}

		public static string GenerateVmFlagsFile( LogFile log )
		{
			FileInfo file = new FileInfo( log.Path );
			int hash = file.LastWriteTimeUtc.GetHashCode();

			List<ConfigStreamerBinary.VmFlag> flagList;
			List<ConfigStreamerBinary.VmFlagEx> flagExList;
			ResolveVmFlags( log.VmFlags, log.VmFlagsEx, out flagList, out flagExList );

			StringBuilder sb = new StringBuilder();
			// Each line is the hex value padded to 8 or 16 digits, then the name; for example, 0x4
			// gives "00000004 - " followed by the enum's ToString.
			flagList.ForEach( f => sb.AppendFormat( "{0} - {1}\n", ( (uint) f ).ToString( "x8" ), f.ToString() ) );
			flagExList.ForEach( f => sb.AppendFormat( "{0} - {1}\n", ( (ulong) f ).ToString( "x16" ), f.ToString() ) );

			string outputPath = _CreateOutputFilePath( log.Path, ".flags", hash );
			// Unlike the other generators, this file is rewritten on every call.
			File.WriteAllText( outputPath, sb.ToString() );

			return outputPath;
		}

		public static LogFile GenerateDeltaLog( LogFile left, LogFile right, System.Threading.CancellationToken token )
		{
			if( left.Pid != right.Pid )
			{
				throw new InvalidOperationException( "The delta log is only for logs from the same process" );
			}

			FileInfo file = new FileInfo( left.Path );
			int hash = file.LastWriteTimeUtc.GetHashCode();
			file = new FileInfo( right.Path );
			hash ^= file.LastWriteTimeUtc.GetHashCode();

			LogFile deltaLeft, deltaRight;
			if( left.Lines > right.Lines )
			{
				deltaRight = right;
				deltaLeft = left;
			}
			else
			{
				deltaRight = left;
				deltaLeft = right;
			}

			string path = DeltaLogFile.CreateDeltaFilename( deltaLeft.Path );
			// Any existing delta file is removed, so the delta is rebuilt on each call.
			if( File.Exists( path ) )
				File.Delete( path );

			using( System.IO.StreamWriter sw = new System.IO.StreamWriter( path ) )
			{
				// FileShare.ReadWrite lets the log be read while another process still has it open
				// for writing.
				using( System.IO.StreamReader sr = new System.IO.StreamReader( File.Open( deltaLeft.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) ) )
				{
					bool vmInitFound = false;

					int lineNo = 0;
					while( !sr.EndOfStream )
					{
						// Cancellation is checked every 100 lines rather than on each line.
						if( ( lineNo % 100 ) == 0 )
							token.ThrowIfCancellationRequested();

						lineNo++;
						string line = sr.ReadLine();
						
						if( lineNo > deltaRight.Lines )
						{
							sw.WriteLine( line );
						}
						else if( !vmInitFound )
						{
							sw.WriteLine( line );
							if( lineNo >= deltaLeft.EndOfVmInitLine )
							{
								vmInitFound = true;
								sw.WriteLine( "..." );
							}
						}
					}
				}
			}

			return new DeltaLogFile( path, token );
		}

		/// <summary>
		/// Returns the path if no file exists there. Otherwise it tries numbered names: for
		/// C:\x\report.txt it tries report-2.txt, then report-3.txt, and so on, and returns the
		/// first that does not exist.
		/// </summary>
		public static string FindAvailablePath( string path )
		{
			var dir = System.IO.Path.GetDirectoryName( path );
			var name = System.IO.Path.GetFileNameWithoutExtension( path );
			var ext = System.IO.Path.GetExtension( path );
			var i = 2;
			while( true )
			{
				if( !System.IO.File.Exists( path ) )
					return path;

				path = System.IO.Path.Combine( dir, name + "-" + i.ToString() + ext );
				i++;
			}
		}
	}
}
