/*
 * Static helpers for one run's data folder and the experiment model. Two processed-result text
 * files in the folder act as a cache: a run counts as dirty when either file is missing, and
 * deleting both marks it dirty again. Other helpers bring the WPF main window forward through the
 * UI dispatcher, make sure an analysis exists for a channel, turn a hex colour into the integer
 * the experiment stores, and fill an Experiment's sample page and auto-gain tube positions from a
 * RunTaskInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using CalculationLib;
using ControlLibrary.Popups.MessageBox;
using RotorGeneBase.XmlParsing;
using RotorGeneBase.Properties;

namespace RotorGeneBase
{
	public class RotorGeneBaseHelper
	{
		/// <summary>
		/// Returns true unless both processed files exist, so removing either one forces
		/// reprocessing.
		/// </summary>
		public static bool IsProcessedResultsDirty( string dataFolderPath )
		{
			return !File.Exists( GetProcessedFluorValuesFilePath( dataFolderPath ) ) ||
				! File.Exists( GetProcessedCtValuesFilePath( dataFolderPath ) );
		}

		/// <summary>
		/// Deleting both cached files makes IsProcessedResultsDirty return true for this folder
		/// afterwards; files that are already missing are skipped.
		/// </summary>
		public static void SetProcSettingDirty( string dataFolderPath )
		{
			string processedResultsFluorPath = GetProcessedFluorValuesFilePath( dataFolderPath );
			string processedResultsCtPath = GetProcessedCtValuesFilePath( dataFolderPath );
			
			if ( File.Exists( processedResultsFluorPath ) )
			{
				File.Delete( processedResultsFluorPath );
			}

			if ( File.Exists( processedResultsCtPath ) )
			{
				File.Delete( processedResultsCtPath );
			}
		}

		public static string GetProcessedFluorValuesFilePath( string sourceDataFolderPath )
		{
			return Path.Combine( sourceDataFolderPath, "processed_fluor_values.txt" );
		}

		public static string GetProcessedCtValuesFilePath( string sourceDataFolderPath )
		{
			return Path.Combine( sourceDataFolderPath, "processed_ct_values.txt" );
		}

		public static string GetSourceDataResultsFilePath( string sourceDataFolderPath )
		{
			return Path.Combine( sourceDataFolderPath, "results.rex" );
		}

		/// <summary>
		/// Dispatcher.Invoke runs the change synchronously on the UI thread, so this can be called
		/// from a worker thread.
		/// </summary>
		public static void MaximizeAppWindow()
		{
			Application.Current.Dispatcher.Invoke( new Action( () =>
			{
				Application.Current.MainWindow.WindowState = WindowState.Maximized;
			} ) );
		}
		
		/// <summary>
		/// When set is true the window is maximized first and then made topmost; when false only
		/// Topmost is cleared and the window state is left as it is.
		/// </summary>
		public static void TopMostAppWindow( bool set )
		{
			if ( set )
				MaximizeAppWindow();
			Application.Current.Dispatcher.Invoke( new Action( () =>
			{
				Application.Current.MainWindow.Topmost = set;
			} ) );
		}
		
		/// <summary>
		/// Falls back to the "Cycling A.&lt;channel&gt;" reference when the experiment has no raw
		/// channel of that name, then adds an analysis for that reference if none exists yet.
		/// </summary>
		public static void ReplaceOrAddSettings( Experiment experiment, string channelName, string settings )
		{
			string channelRef = experiment.GetRawChannelRefByName( channelName ) ?? string.Format( "Cycling A.{0}", channelName );

			Quantitate analysis = experiment.Analyses.FirstOrDefault( o => o.RawChannelRef == channelRef );

			if ( analysis == null )
			{
				// Max over nullable IDs yields null when Analyses is empty, so the first analysis
				// gets ID 1; otherwise the new ID is one above the largest, e.g. IDs 3 and 7 give
				// 8.
				long? newQuantitateId = experiment.Analyses.Max( o => o.ID );
				newQuantitateId = ( newQuantitateId.HasValue ) ? newQuantitateId.Value + 1 : 1;

				analysis = new Quantitate()
				{
					RawChannelRef = channelRef,
					ID = newQuantitateId,
				};
				experiment.Analyses.Add( analysis );
			}
		}

		/// <summary>
		/// The WPF Color string has the form #AARRGGBB, so offsets 7, 5 and 3 pick blue, green and
		/// red, and alpha is dropped. Pieces are joined blue first, with a zero byte written only
		/// when a higher one is non-zero, which gives the same number as B*65536 + G*256 + R; e.g.
		/// #FF102030 builds "302010" = 0x302010, and black becomes "0".
		/// </summary>
		public static int ConvertHexColorToRotorGeneColor( string hexColor )
		{
			ColorConverter converter = new ColorConverter();
			Color color = ( Color ) converter.ConvertFrom( hexColor );

			var argb = color.ToString();
			string rotorGeneHex = string.Empty;
			if ( color.B != 0 ) rotorGeneHex += argb.Substring( 7, 2 );
			if ( color.G != 0 ) rotorGeneHex += argb.Substring( 5, 2 );
			else if ( color.B != 0 ) rotorGeneHex += "00";
			if ( color.R != 0 ) rotorGeneHex += argb.Substring( 3, 2 );
			else if ( color.B != 0 || color.G != 0 ) rotorGeneHex += "00";
			if ( string.IsNullOrEmpty( rotorGeneHex ) ) rotorGeneHex = "0";

			return int.Parse( rotorGeneHex, System.Globalization.NumberStyles.HexNumber );
		}

		/// <summary>
		/// Rebuilds page 0 from scratch: every tube from 1 to TotalPositionCount gets an empty,
		/// unselected sample, and a tube with a matching point becomes selected with that point's
		/// name, colour and type. Point types other than sample, positive, standard and NTC are
		/// stored as positive controls.
		/// </summary>
		public static void FillData( Experiment exp, RunTaskInfo info )
		{
			exp.Rotor = info.UnitIndex + 2;
			// A new samples description gets one empty page so that Pages[0] below exists.
			if ( exp.Samples == null )
			{
				exp.Samples = new SamplesDescription();
				exp.Samples.Pages.Add( new PageDescription() );
			}

			exp.Samples.Pages[ 0 ].Samples.Clear();

			for ( int i = 1; i <= info.TotalPositionCount; i++ )
			{
				int positionNum = i;
				Sample sample = new Sample
				{
					ID = positionNum,
					Name = i.ToString(),
					Type = E_SampleType.Empty,
					GivenConc = 0,
					Selected = false,
					TubePosition = positionNum,
					LinePattern = 0,
				};

				// Only the first point with this position is used; later ones with the same
				// position are ignored.
				PointInfo point = info.Points.FirstOrDefault( o => o.Position == positionNum );
				if ( point != null )
				{
					sample.Color = ConvertHexColorToRotorGeneColor( point.Color );
					sample.Selected = true;
					sample.Name = point.Name;
					if ( point.PointType == E_PointType.Sample )
						sample.Type = E_SampleType.Sample;
					else if ( point.PointType == E_PointType.Positive )
						sample.Type = E_SampleType.PositiveControl;
					else if ( point.PointType == E_PointType.Standard )
						sample.Type = E_SampleType.Standard;
					else if ( point.PointType == E_PointType.Ntc )
						sample.Type = E_SampleType.Ntc;
					else
						sample.Type = E_SampleType.PositiveControl;
				}


				exp.Samples.Pages[ 0 ].Samples.Add( sample );
			}

			// Each calibration entry maps a channel name to a tube; the first auto-gain channel
			// whose type resolves to that name takes the tube. AutoGain is created only when there
			// is at least one calibration entry.
			foreach ( KeyValuePair<string, int> pair in info.CalibrationPositions )
			{
				if ( exp.AutoGain == null )
				{
					exp.AutoGain = new AutoGain();
				}
				// AutoGainChannels
				foreach ( var autoGainChannel in exp.AutoGain.AutoGainChannels )
				{
					string channelName = exp.GetChannelNameByChannelTypeRef( autoGainChannel.ChannelTypeRef );
					if ( !string.IsNullOrEmpty( channelName ) && channelName == pair.Key )
					{
						autoGainChannel.TubePosition = pair.Value;
						break;
					}
				}
			}

			exp.Rotor = info.UnitIndex + 2;
			exp.Samples.IDFormat = ( int ) E_IDFormatType.Text;
		}
	}
}
