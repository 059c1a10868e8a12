/*
 * Serializable carriers for a run's results and progress. An experiment holds the plate's row and
 * column counts and one entry per fluor. Each fluor holds its threshold and its per-sample
 * results. A measure snapshot holds colored point series for plotting. The status type also
 * travels as text: ToString packs six fields into one semicolon-separated line, and FromString
 * unpacks them by position, so the two must keep the same field order.
 */
using PriviNor.PCR.Data.PlateSetups;
using PriviNor.PCR.UserControls.Analysis;
using System;
using System.Collections.Generic;

namespace Cfx96DriverLoader.DataExchange
{
    /// <summary>
    /// Top level of a read-back experiment. Because of [Serializable], runtime serialization stores
    /// the private fields rather than the properties, so renaming a field changes the stored form.
    /// </summary>
    [Serializable]
    public class PriviNorCfx96ExperimentData
    {
        private int rowCount;
        private int columnCount;
        /// <summary>
        /// Starts as an empty list, so a new instance has no fluors rather than null; the setter
        /// can still replace it with null.
        /// </summary>
        private List<PriviNorCfx96FluorExperimentData> fluors = new List<PriviNorCfx96FluorExperimentData>();
        
        public int RowCount
        {
            get => rowCount;
            set => rowCount = value;
        }

        public int ColumnCount
        {
            get => columnCount;
            set => columnCount = value;
        }

        public List<PriviNorCfx96FluorExperimentData> Fluors
        {
            get => fluors;
            set => fluors = value;
        }
    }

    /// <summary>
    /// Progress snapshot raised through RunStatusChanged; it can be sent as objects or as the text
    /// form produced by ToString.
    /// </summary>
    [Serializable]
    public class PriviNorCfx96ExperimentStatusData
    {
        private int _stepsCount;
        private int _currentStep;
        private int _repeatCount;
        private int _currentRepeat;
        private string _stepRemainingTime;
        private string _remainingTime;

        public int StepsCount
        {
            get => _stepsCount;
            set => _stepsCount = value;
        }

        public int CurrentStep
        {
            get => _currentStep;
            set => _currentStep = value;
        }

        public int RepeatCount
        {
            get => _repeatCount;
            set => _repeatCount = value;
        }

        public int CurrentRepeat
        {
            get => _currentRepeat;
            set => _currentRepeat = value;
        }

        public string StepRemainingTime
        {
            get => _stepRemainingTime;
            set => _stepRemainingTime = value;
        }

        public string RemainingTime
        {
            get => _remainingTime;
            set => _remainingTime = value;
        }

        /// <summary>
        /// Convert this object to a parsable string.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The result has exactly six fields, in the order FromString reads them, for example
            // "10;3;40;12;00:01:30;00:45:00". string.Join writes a null time string as empty, so
            // it comes back from FromString as "" rather than null.
            return string.Join(";", new string[]
                {
                    StepsCount.ToString(),
                    CurrentStep.ToString(),
                    RepeatCount.ToString(),
                    CurrentRepeat.ToString(),
                    StepRemainingTime,
                    RemainingTime,
                });
        }

        /// <summary>
        /// Reads fields by position only. Fewer than six pieces throws IndexOutOfRangeException,
        /// and a non-numeric count throws FormatException. A ';' inside either time string would
        /// split into extra pieces and shift the last field.
        /// </summary>
        public static PriviNorCfx96ExperimentStatusData FromString(string str)
        {
            var items = str.Split(';');
            return new PriviNorCfx96ExperimentStatusData()
            {
                StepsCount = int.Parse(items[0]),
                CurrentStep = int.Parse(items[1]),
                RepeatCount = int.Parse(items[2]),
                CurrentRepeat = int.Parse(items[3]),
                StepRemainingTime = items[4],
                RemainingTime = items[5],
            };
        }
    }

    /// <summary>
    /// One dye channel of an experiment: its name, the threshold value, and the results of every
    /// sample read in that channel.
    /// </summary>
    [Serializable]
    public class PriviNorCfx96FluorExperimentData
    {
        private string fluorName;
        private double threashold;
        private List<PriviNorCfx96SampleExperimentData> samples = new List<PriviNorCfx96SampleExperimentData>();

        public string FluorName
        {
            get => fluorName;
            set => fluorName = value;
        }
        public double Threashold
        {
            get => threashold;
            set => threashold = value;
        }

        public List<PriviNorCfx96SampleExperimentData> Samples
        {
            get => samples;
            set => samples = value;
        }
    }

    /// <summary>
    /// Plot data for one update: one series per plotted position, plus the number of cycles
    /// covered.
    /// </summary>
    [Serializable]
    public class PriviNorCfx96MeasureData
    {
        private List<PriviNorCfx96MeasureSerieData> series = new List<PriviNorCfx96MeasureSerieData>();
        private int cyclesCount;

        public List<PriviNorCfx96MeasureSerieData> Series
        {
            get => series;
            set => series = value;
        }

        public int CyclesCount
        {
            get => cyclesCount;
            set => cyclesCount = value;
        }
    }

    /// <summary>
    /// A single curve. A, R, G and B are the alpha and color bytes of its drawing color, and Points
    /// uses the WPF System.Windows.Point type.
    /// </summary>
    [Serializable]
    public class PriviNorCfx96MeasureSerieData
    {
        private byte a;
        private byte r;
        private byte g;
        private byte b;
        private List<System.Windows.Point> points = new List<System.Windows.Point>();

        public string Description { get; set; }

        public int PositionNum { get; set; }

        public byte A
        {
            get => a;
            set => a = value;
        }

        public byte R
        {
            get => r;
            set => r = value;
        }

        public byte G
        {
            get => g;
            set => g = value;
        }

        public byte B
        {
            get => b;
            set => b = value;
        }

        public List<System.Windows.Point> Points
        {
            get => points;
            set => points = value;
        }
    }

    /// <summary>
    /// Per-well result inside a fluor. PlateIndex locates the well, and FluorValues holds the raw
    /// readings.
    /// </summary>
    [Serializable]
    public class PriviNorCfx96SampleExperimentData
    {
        private string sampleId;
        private int plateIndex;
        private string color;
        private double ct;
        private PlateSetupConventions.SampleType sampleType;
        /// <summary>
        /// Not initialized, so it stays null until a caller assigns an array.
        /// </summary>
        private double[] fluorValues;

        public string SampleId
        {
            get => sampleId;
            set => sampleId = value;
        }

        public int PlateIndex
        {
            get => plateIndex;
            set => plateIndex = value;
        }

        public string Color
        {
            get => color;
            set => color = value;
        }

        public double Ct
        {
            get => ct;
            set => ct = value;
        }

        public PlateSetupConventions.SampleType SampleType
        {
            get => sampleType;
            set => sampleType = value;
        }

        public double[] FluorValues
        {
            get => fluorValues;
            set => fluorValues = value;
        }
    }
}
