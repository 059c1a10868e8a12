/*
 * Groups per-channel processing settings under string keys, each built from one methodic's
 * settings and the settings of one of its channels: the channel's calculation string is copied and
 * every position of the methodic is mapped to that methodic's Id.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Threading;
using CalculationLib;
using System.Windows;
using ControlLibrary;

namespace RotorGeneBase
{
    public class RotorGeneProcessing
    {
        public Dictionary<string, RotorGeneChannelSettings> ChannelsSettings
        {
            get { return channelsSettings; }
            // Assigning replaces the whole map, so references taken earlier keep pointing at the
            // old dictionary.
            set { channelsSettings = value; }
        }

        private Dictionary<string, RotorGeneChannelSettings> channelsSettings = new Dictionary<string, RotorGeneChannelSettings>();
    }

    public class RotorGeneChannelSettings
    {
        /// <summary>
        /// Getter-only, yet callers can still add to the returned list.
        /// </summary>
        public List<Int64> MethodicIds { get { return methodicIds; } }
        private List<Int64> methodicIds = new List<Int64>();
        public Dictionary<Int32, Int64> Positions { get { return positions; } }
        private Dictionary<Int32, Int64> positions = new Dictionary<Int32, Int64>();
        public String CalculationSettings { get { return calculationSettings; } set { calculationSettings = value; } }
        private String calculationSettings;
        public RotorGeneChannelSettings(MethodicProcessingSettings methodicProcessingSettings, MethodicChannelProcessingSettings methodicChannelProcessingSettings)
        {
            CalculationSettings = methodicChannelProcessingSettings.CalculationSettings;
            MethodicIds.Add(methodicProcessingSettings.Id);
            // Dictionary.Add throws ArgumentException on a repeated position; positions 1 and 2
            // with Id 7 give {1:7, 2:7}.
            foreach (Int32 position in methodicProcessingSettings.Positions)
                Positions.Add(position, methodicProcessingSettings.Id);
        }
    }
}
