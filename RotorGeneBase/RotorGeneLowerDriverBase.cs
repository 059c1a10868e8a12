/*
 * Abstract base for drivers of an external program whose process is kept in process.
 * InitializeMain looks for a running instance through the "RotorGene" mutex, may kill such
 * instances after asking the user, reads a virtual-machine flag from the registry and then calls
 * the subclass Load. Static parsers turn exported text results into per-section Ct and
 * fluorescence dictionaries, logging through the shared DriverLog that InitializeMain assigns.
 * Completion is detected by scanning the newest run log, which needs SaveLogsPath called first, by
 * counting readings in the results file, or by a FinishTime element.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Utilities.ProcessExtensions;
using CommonLib;
using System.Windows;
using RotorGeneBase.Properties;
using ControlLibrary.Popups.MessageBox;
using System.Threading;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using Winapi32Utils;
using CalculationLib;

namespace RotorGeneBase
{
	public abstract class RotorGeneLowerDriverBase
	{
		/// <summary>
		/// Raised with the message by RaiseControlError, which RotorGeneControlException calls from
		/// its constructor.
		/// </summary>
		public event Action<string> ControlError;

		public void RaiseControlError( string message )
		{
			if ( ControlError != null )
			{
				ControlError( message );
			}
		}

		public event Action AnalisysStarted;

		protected void RaiseAnalisysStarted()
		{
			if ( AnalisysStarted != null )
			{
				AnalisysStarted();
			}
		}

		public abstract void Shutdown();
		protected abstract bool Load();
		public abstract void StartRun( string pathToTemplate, string pathToResults, int rotorIndex );
		public abstract void FillValues( string pathToFile, Dictionary<string, Dictionary<int, double>> ctValues, Dictionary<string, Dictionary<int, List<double>>> fluorescenceValues, out string ctValuesFilePath, out string fluorValuesFilePath );
		public abstract void OpenRun( string pathToResults );
		public bool IsVirtualMode { get; set; }
		public object Context { get; set; }

		/// <summary>
		/// True while any process holds the named mutex "RotorGene"; InitializeMain treats this as
		/// another instance already running.
		/// </summary>
		protected static bool IsAnyRotorGeneRunning
		{
			get
			{
				return CheckOpenedMutex( "RotorGene" );
			}
		}

		public Process Process
		{
			get { return process; }
		}

		/// <summary>
		/// OpenExisting throws WaitHandleCannotBeOpenedException when no such mutex exists, which
		/// maps to false; an opened handle is disposed at once because only its existence matters.
		/// Other exceptions propagate to the caller.
		/// </summary>
		static bool CheckOpenedMutex( string mutexName )
		{
			try
			{
				using ( Mutex.OpenExisting( mutexName ) )
				{
					return true;
				}
			}
			catch ( WaitHandleCannotBeOpenedException )
			{
			}

			return false;
		}

		/// <summary>
		/// Returns false only when the user declines to close the running instances; otherwise it
		/// returns whatever Load returns.
		/// </summary>
		public virtual bool InitializeMain( ISimpleLogger loger )
		{
			DriverLog = loger;

			if ( IsAnyRotorGeneRunning )
			{
				// Topmost is dropped so the question dialog can appear above the main window, and
				// it is restored after either answer.
				RotorGeneBaseHelper.TopMostAppWindow( false );
				// предложить пользователю повторить еще раз или отказаться от выполнения данной команды
				var btn = ( MessageDialogResult ) System.Windows.Application.Current.Dispatcher.Invoke(
					new Func<string, string, MessageDialogButton, MessageDialogResult>( MessageDialog.AskQuestion ),
					Resources.NeedToKillRotorGenesMessage, string.Empty, MessageDialogButton.YesNo );

				// Any answer other than No leads to killing every process named "Rotor-Gene".
				if ( btn != MessageDialogResult.No )
				{
					RotorGeneBaseHelper.TopMostAppWindow( true ); // если нажали да, то убиваем процессы.
					foreach ( Process process in Process.GetProcessesByName( "Rotor-Gene" ) )
					{
						process.Kill();
					}
				}
				else
				{
					// пользователь сказал не убивать другие процессы
					RotorGeneBaseHelper.TopMostAppWindow( true );
					return false;
				}
			}

			// The Wow6432Node key is tried when the direct key is missing. IsVirtualMode becomes
			// true only when the value is the string "Yes"; if the key or value is absent the
			// property keeps its previous value.
			RegistryKey key = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\Rotor-Gene\Settings" );
			if ( key == null ) key = Registry.LocalMachine.OpenSubKey( @"SOFTWARE\Wow6432Node\Rotor-Gene\Settings" );
			if ( key != null )
			{
				var isVirtualMachine = key.GetValue( "Virtual Machine" );
				if ( isVirtualMachine != null )
				{
					IsVirtualMode = ( isVirtualMachine.Equals( "Yes" ) );
				}
			}

			return Load();
		}

		/// <summary>
		/// Calls Load without the running-instance check or the registry read, and its result is
		/// discarded.
		/// </summary>
		public virtual void InitializeSecond()
		{
			Load();
		}
		
		/// <summary>
		/// Records the IDs of processes whose name starts with "Rotor-Gene", then polls every 300
		/// ms until timeOut seconds pass. Each pass first closes a dialog owned by ownerWindow and
		/// stops; otherwise it kills every "EXCEL" process whose parent is one of the recorded IDs,
		/// stopping once one is killed. Because the loop is do-while and sleeps first, timeOut 0
		/// still gives exactly one pass. Exceptions are logged, not thrown.
		/// </summary>
		static protected void KillExcel( uint timeOut, IntPtr ownerWindow )
		{
			try
			{
				List<int> pids = Process.GetProcesses().Where( clsProcess => clsProcess.ProcessName.StartsWith( "Rotor-Gene" ) ).Select( clsProcess => clsProcess.Id ).ToList();
				
				ApplicationLogger.Debug(string.Format( "pids.Count = {0}", pids.Count) );
				
				
				DateTime dt = DateTime.Now;
				IntPtr errorDialog;
				do
				{
					Thread.Sleep( 300 );
					errorDialog = Winapi32Utils.User32Utils.GetDialogHandle( ownerWindow );
					if ( !IntPtr.Zero.Equals( errorDialog ) )
					{
						User32.SendMessage( errorDialog, User32.WM_CLOSE, 0, 0 );
						ApplicationLogger.Debug( "Если Excel не установлен, убиваем диалог с ошибкой открытия" );
						break;
					}

					bool isKilled = false;
					
					foreach ( Process proc in Process.GetProcesses() )
					{
						ApplicationLogger.Debug( string.Format( "process {0}",proc.ProcessName ));
						if ( proc.ProcessName.StartsWith( "EXCEL" ) )
						{
							ApplicationLogger.Debug( "EXCEL!" );
							Process parentProc;
							try
							{
								parentProc = proc.Parent(); //т.к. Excel однопоточный, таким способом определяется дочерний процесс Excel
							}
							catch ( Exception ex )
							{
								ApplicationLogger.Log( ex );
								parentProc = null;
							}

							if ( parentProc != null )
							{
								ApplicationLogger.Debug( string.Format( "parentProc {0}", parentProc.ProcessName ) );

								foreach(int parentId in pids)
								{
									if( parentId == parentProc.Id  )  // Если дочерний процесс запущен Rotor-Gene
									{
										try
										{
											ApplicationLogger.Debug( string.Format( "parentProc.Id {0}", parentProc.Id ) );
											proc.Kill();
											proc.Close();
											isKilled = true;
										}
										catch { }
									}
								}
							}
						}
					}

					if ( isKilled ) {
						ApplicationLogger.Debug( "isKilled" );
						break;
					}

				} while ( (DateTime.Now - dt).TotalSeconds <= timeOut );
			}
			catch (Exception ex)
			{
			    ApplicationLogger.Log( ex );
			}
		}

		/// <summary>
		/// Runs a first kill pass, then, if path exists, tries to open it for read-write; each
		/// IOException triggers one more single-pass kill. The condition i++ &lt; trycount allows
		/// trycount + 1 attempts, e.g. trycount 2 gives at most three opens, roughly 300 ms apart
		/// after a failure.
		/// </summary>
		static protected void KillExcel( uint timeOut, IntPtr ownerWindow, string path, int trycount )
		{
			int i = 0;
			ApplicationLogger.Debug( "start KillExcel" );
			KillExcel( 15, ownerWindow );
			ApplicationLogger.Debug( "Excel is Killed" );
			if ( File.Exists( path ) )
			{
				do
				{
					bool isAccessible;
					try
					{
						using ( new FileStream( path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite ) )
						{
							isAccessible = true;
						}
					}
					catch ( IOException )
					{
						KillExcel( 0, ownerWindow );
						isAccessible = false;
					}

					if ( isAccessible )
						break;
				}
				while ( i++ < trycount );
			}
		}

		/// <summary>
		/// Reads the file section by section: a line starting with Quantitative titles a section
		/// and becomes its key in ctValues, the next line is skipped, and the one after is the
		/// header. Columns named Ct (any case) and № or No. locate the values; rows are read until
		/// an empty line, and the outer loop then looks for the next section. Numbers use the
		/// current culture, and isExpand trims surrounding double quotes from lines and cells.
		/// </summary>
		public static void GetCtValuesFromExportedFile( string pathToFile, IDictionary<string, Dictionary<int, double>> ctValues, bool isExpand, char separator )
		{
			if ( File.Exists( pathToFile ) )
			{
				FileStream fs = new FileStream( pathToFile, FileMode.Open );

				try
				{
					StreamReader sr = new StreamReader( fs );
					string colNames = "";
					System.Globalization.NumberFormatInfo formatInfo = Thread.CurrentThread.CurrentCulture.NumberFormat;

					do
					{
						//Quantitative
						while ( !sr.EndOfStream && !colNames.StartsWith( "Quantitative" ) )
						{
							colNames = sr.ReadLine();
							if ( isExpand )
								colNames = colNames.Trim( '"' );
						}
						if ( !sr.EndOfStream )
						{
							var quantPointsDict = new Dictionary<int, double>();
							// Add throws if two sections share a title, because a dictionary
							// cannot hold a key twice.
							ctValues.Add( colNames, quantPointsDict );

							sr.ReadLine(); //"Raw Data"

							if ( !sr.EndOfStream )
							{
								colNames = sr.ReadLine();
								if ( isExpand )
									colNames = colNames.Trim( '"' );
								// DriverLog is static and set by InitializeMain, so it must be
								// assigned before this static method runs.
								DriverLog.Log( string.Format( "ct colNames = {0}", colNames ) );

								if ( !sr.EndOfStream )
								{
									var col = colNames.Split( separator );
									foreach ( string colName in col )
									{
										DriverLog.Log( string.Format( "colName {0}", colName ) );
									}

									int? NumberIndex = null;
									int? CtIndex = null;
									for ( int i = 0; i < col.Length && !( NumberIndex.HasValue && CtIndex.HasValue ); i++ )
									{
										string s = col[ i ].Trim( ' ' );
										if ( isExpand )
											s = s.Trim( '"' );
										if ( s.ToUpper() == "CT" )
											CtIndex = i;
										if ( s == "№" || s == "No." )
											NumberIndex = i;
									}

									// Without both columns the section's dictionary stays empty,
									// and its rows are passed over by the outer search for the
									// next Quantitative line.
									if ( NumberIndex.HasValue && CtIndex.HasValue )
									{
										while ( !sr.EndOfStream && !string.IsNullOrEmpty( colNames ) )
										{
											colNames = sr.ReadLine();
											DriverLog.Log( string.Format( "ct colValues = {0}", colNames ) );

											var dataRows = colNames.Split( separator );

											// Rows too short for either column, such as the
											// closing empty line, are skipped.
											if ( CtIndex.Value < dataRows.Length && NumberIndex.Value < dataRows.Length )
											{
												DriverLog.Log( string.Format( "ct string = {0}, formatInfo = {1}", dataRows[ CtIndex.Value ], formatInfo.NumberDecimalSeparator ) );

												string posNum = dataRows[ NumberIndex.Value ].Trim( ' ' );
												if ( isExpand )
													posNum = posNum.Trim( '"' );
												int pointNum;
												if ( int.TryParse( posNum, out pointNum ) )
												{
													// The first row for a position wins. With ';' and
													// header "No.;Name;Ct", row "3;S3;" stores
													// PositiveInfinity for position 3 because the empty
													// Ct does not parse, and "4;S4;21,5" stores 21.5 in
													// a culture with a comma decimal separator.
													if ( !quantPointsDict.ContainsKey( pointNum ) )
													{
														string val = dataRows[ CtIndex.Value ].Trim( ' ' );
														if ( isExpand )
															val = val.Trim( '"' );
														double parsedDouble;
														quantPointsDict.Add( pointNum, double.TryParse( val, System.Globalization.NumberStyles.Float, formatInfo, out parsedDouble ) ? parsedDouble : double.PositiveInfinity );
														DriverLog.Log( string.Format( "ct parsed double = {0}", parsedDouble ) );
													}
												}
											}
										}
									}
								}
							}
						}
					}
					while ( !sr.EndOfStream );
				}
				catch ( Exception ex )
				{
					throw ex;
				}
				finally
				{
					fs.Close();
				}
			}
		}

		/// <summary>
		/// Uses the same section scan as the Ct parser, but the header cell equal to 1 marks the
		/// first cycle column, and every cell from there to the row's end becomes that position's
		/// series, with unparsable cells stored as 0. The position number always comes from the
		/// first column. With ';', header "No.;Name;1;2;3" gives start index 2, and row
		/// "4;S4;0.1;0.2;x" stores [0.1, 0.2, 0] for position 4 in a culture that uses a dot.
		/// </summary>
		public static void GetFluorescenseValuesFromExportedFile( string pathToFile, IDictionary<string, Dictionary<int, List<double>>> fluorescenseValues, bool isExpand, char separator )
		{
			if ( File.Exists( pathToFile ) )
			{
				FileStream fs = new FileStream( pathToFile, FileMode.Open );

				try
				{
					StreamReader sr = new StreamReader( fs );
					string colNames = "";
					System.Globalization.NumberFormatInfo formatInfo = Thread.CurrentThread.CurrentCulture.NumberFormat;

					do
					{
						//Quantitative
						while ( !sr.EndOfStream && !colNames.StartsWith( "Quantitative" ) )
						{
							colNames = sr.ReadLine();
							if ( isExpand )
								colNames = colNames.Trim( '"' );
						}
						if ( !sr.EndOfStream )
						{
							var fluorescencePointsDict = new Dictionary<int, List<double>>();
							// A repeated title keeps the first section's data; rows of the repeat
							// fill a dictionary that is never stored.
							if ( !fluorescenseValues.ContainsKey( colNames ) )
							{
								fluorescenseValues.Add( colNames, fluorescencePointsDict );
							}

							sr.ReadLine(); //"Raw Data"

							if ( !sr.EndOfStream )
							{
								colNames = sr.ReadLine();
								if ( isExpand )
									colNames = colNames.Trim( '"' );

								if ( !sr.EndOfStream )
								{
									string[] cols = colNames.Split( separator );
									// If no header cell is 1, i ends at the column count and every
									// series is empty.
									int i = 0;
									foreach ( string col in cols )
									{
										if (col.Trim(' ') == "1")
											break;
										i++;
									}
									
									{
										while ( !sr.EndOfStream && !string.IsNullOrEmpty( colNames ) )
										{
											colNames = sr.ReadLine();

											var dataRows = colNames.Split( separator );
											string posNum = dataRows[ 0 ].Trim( ' ' );
											if ( isExpand )
												posNum = posNum.Trim( '"' );
											int pointNum;
											if ( int.TryParse( posNum, out pointNum ) )
											{
												var quantitativePointValues = new List<double>();
												for ( int j = i; j < dataRows.Length; j++ )
												{
													string val = dataRows[ j ].Trim( ' ' );
													if ( isExpand )
														val = val.Trim( '"' );
													double parsedDouble;
													quantitativePointValues.Add( double.TryParse( val, System.Globalization.NumberStyles.Float, 
														formatInfo, out parsedDouble ) ? parsedDouble : 0 );
												}
												// A repeated position number within one section
												// makes Add throw.
												fluorescencePointsDict.Add( pointNum, quantitativePointValues );
											}
										}
									}
								}
							}
						}
					}
					while ( !sr.EndOfStream );
				}
				catch ( Exception ex )
				{
					throw ex;
				}
				finally
				{
					fs.Close();
				}
			}
		}

		/// <summary>
		/// Waits for a window of class "ThunderRT6FormDC" with the given caption in the given
		/// process and posts WM_CLOSE, which returns without waiting for the window to close;
		/// nothing happens if no window is found in time.
		/// </summary>
		static protected void CloseBadTestSerialDialog( uint threadProcessId, string dialogTitle )
		{
			IntPtr dialog = User32Utils.WaitForWindowHandleByCaption( "ThunderRT6FormDC", dialogTitle, threadProcessId, 10u );  //bypass bug in dll For unknown reason Shutdown() doesn't close Test Serial dialog
			if ( !IntPtr.Zero.Equals( dialog ) )
			{
				User32.PostMessage( dialog, User32.WM_CLOSE, 0, 0 );
			}
		}

		protected Process process;
		/// <summary>
		/// Static, so one logger is shared by all drivers and by the static parsers.
		/// </summary>
		protected static ISimpleLogger DriverLog;
		private const string LogsDirName = "Log Archive";
		private const string MainLogFileName = "rot.log";

		private string logsPath;
		private string analysisLogPath;
		private string[] dirsBeforeStart;

		/// <summary>
		/// Clears the completion state, then records the subfolders of the "Log Archive" folder
		/// next to the running program's executable, so that CheckIsAnalysisFinished can find the
		/// folder the new run creates. Call it after process is set; otherwise logsPath stays null
		/// and the completion check always returns false.
		/// </summary>
		protected void SaveLogsPath()
		{
			dirsBeforeStart = null;
			logsPath = null;
			analysisLogPath = null;
			runStopTime = null;
			if ( Process != null && Process.MainModule != null )
			{
				var info = Directory.GetParent( Process.MainModule.FileName );
				if ( info != null )
				{
					string mainFolder = info.FullName;
					logsPath = Path.Combine( mainFolder, LogsDirName );
					if ( Directory.Exists( logsPath ) )
					{
						dirsBeforeStart = Directory.GetDirectories( logsPath );
					}
				}
			}
		}

		protected bool CheckIsAnalysisFinished()
		{
			if ( !String.IsNullOrEmpty( logsPath ) )
			{
				// The new run's folder is searched for only until it is found; after that the
				// cached rot.log path is reused. Without a recorded list every folder counts as
				// new, and the first one returned is used.
				if ( String.IsNullOrEmpty( analysisLogPath ) && Directory.Exists( logsPath ) )
				{
					string[] dirsAfterRun = Directory.GetDirectories( logsPath );
					List<string> dirs = dirsBeforeStart == null
						? dirsAfterRun.ToList()
						: dirsAfterRun.Except( dirsBeforeStart ).ToList();

					if ( dirs.Count > 0 )
					{
						analysisLogPath = Path.Combine( dirs[ 0 ], MainLogFileName );
					}
				}

				if ( File.Exists( analysisLogPath ) )
				{
					// The log is copied to a temporary file and read there, so the file the
					// program is writing is not opened directly. The copy is deleted in finally,
					// and any error gives false.
					string tempFilePath = Path.GetTempFileName();
					bool finishedFlag = false;
					bool stoppedFlag = false;

					try
					{
						File.Copy( analysisLogPath, tempFilePath, true );
						using ( FileStream stream = File.OpenRead( tempFilePath ) )
						{
							// Reads backwards from the last byte. Each queue holds the most recent
							// bytes in reverse order and is reversed for comparison, then
							// shortened by one so that it slides over the file.
							long downLimit = -stream.Length;
							long offset = -1;
							Queue<byte> stringFinished = new Queue<byte>();
							Queue<byte> stringStopped = new Queue<byte>();
							while ( offset > downLimit )
							{
								stream.Seek( offset, SeekOrigin.End );

								int nextByte = stream.ReadByte();
								stringFinished.Enqueue( ( byte ) nextByte );
								stringStopped.Enqueue( ( byte ) nextByte );

								offset--;
								if ( stringFinished.Count == "Finished saving".Length )
								{
									if ( Encoding.ASCII.GetString( stringFinished.Reverse().ToArray() ) == "Finished saving" )
										finishedFlag = true;
									stringFinished.Dequeue();
								}

								if ( stringStopped.Count == "Run stopped".Length )
								{
									if ( Encoding.ASCII.GetString( stringStopped.Reverse().ToArray() ) == "Run stopped" )
										stoppedFlag = true;
									stringStopped.Dequeue();
								}

								// Scanning stops at the last "Run stopped" in the log. A "Finished
								// saving" after it, already met in the backward scan, means the
								// run is done. Otherwise the first call records the time and
								// returns false, and a later call returns true once more than 10
								// seconds have passed. A log ending in "Run stopped\nFinished
								// saving" returns true at once.
								if ( stoppedFlag )
								{
									if ( finishedFlag )
									{
										return true;
									}
									if ( runStopTime != null )
									{
										if ( ( DateTime.Now - runStopTime.Value ).TotalSeconds > 10 )
										{
											return true;
										}
									}
									else
									{
										runStopTime = DateTime.Now;
									}

									return false;
								}
							}
						}
					}
					catch ( Exception )
					{
					}
					finally
					{
						File.Delete( tempFilePath );
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Time when a stopped run without a following save was first seen; reset by SaveLogsPath.
		/// </summary>
		DateTime? runStopTime;

		/// <summary>
		/// Reads the results file as code page 1251 with read-write sharing, so it can be read
		/// while another process has it open for writing. It trims each line and takes the number
		/// inside the last &lt;RepeatCount&gt; line: splitting
		/// "&lt;RepeatCount&gt;3&lt;/RepeatCount&gt;" on angle brackets gives RepeatCount, 3,
		/// /RepeatCount. It returns true only when the first &lt;Reading&gt; line holds that many
		/// whitespace-separated values, as in "&lt;Reading&gt;1.2 3.4 5.6&lt;/Reading&gt;".
		/// </summary>
		protected bool CheckIsAnalysisFinishedExtended( string pathToResults )
		{
			string text;
			using ( var fs = File.Open( pathToResults, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
			{
				using ( var sr = new StreamReader( fs, Encoding.GetEncoding( 1251 ) ) )
				{
					text = sr.ReadToEnd();
				}
			}

			var strs = text.Split( new [] { '\n' }, StringSplitOptions.RemoveEmptyEntries ).Select( o => o.Trim() ).ToArray();
			string repCountStr = strs.LastOrDefault( o => o.StartsWith( "<RepeatCount>" ) );

			if ( string.IsNullOrEmpty( repCountStr ) )
				return false;

			int repCount;
			// An empty element puts /RepeatCount at index 1, which fails to parse and gives false.
			if ( !int.TryParse( repCountStr.Split( new[] {'<', '>'}, StringSplitOptions.RemoveEmptyEntries )[1], out repCount ) )
				return false;

			string readingStr = strs.FirstOrDefault( o => o.StartsWith( "<Reading>" ) );

			if ( string.IsNullOrEmpty( readingStr ) )
				return false;

			// An empty separator array makes Split break on whitespace.
			if ( readingStr.Split( new[] { '<', '>' }, StringSplitOptions.RemoveEmptyEntries )[1].Split( new char[0], StringSplitOptions.RemoveEmptyEntries ).Length != repCount )
				return false;

			return true;
		}

		/// <summary>
		/// True when the first FinishTime element in the results XML has non-empty text; the file
		/// is opened with the same read-write sharing as above.
		/// </summary>
		protected bool CheckIsAnalysisFinishTime( string pathToResults )
		{
			using ( var fs = File.Open( pathToResults, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
			{
				using ( var reader = XmlReader.Create( fs ) )
				{
					reader.ReadToFollowing( "FinishTime" );
					if ( !string.IsNullOrEmpty( reader.ReadElementContentAsString() ) )
					{
						return true;
					}
				}
			}

			return false;
		}
	}
}
