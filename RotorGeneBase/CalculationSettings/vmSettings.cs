namespace RotorGeneBase.CalculationSettings
{
    /// <summary>
    /// View model of the calculation settings of a Rotor-Gene channel. The view edits Settings in
    /// place; Text is the settings as the methodic stores them.
    /// </summary>
    public class vmSettings : Utilities.MVVM.MultiViewWorkspace<viewSettings>, DeviceDriverLib.ICalculationSettings
    {
        private RotorGeneCalculationSettings _settings = new RotorGeneCalculationSettings();

        public RotorGeneCalculationSettings Settings
        {
            get { return _settings; }
        }

        /// <summary>
        /// Setting text that cannot be read gives the default settings, as the processing does.
        /// </summary>
        public string Text
        {
            get { return _settings.ToText(); }
            set
            {
                _settings = DeviceDriverLib.CalculationSettings.CreateFromString<RotorGeneCalculationSettings>(value) ?? new RotorGeneCalculationSettings();
                OnPropertyChanged<vmSettings>(o => o.Settings);
                OnPropertyChanged<vmSettings>(o => o.Text);
            }
        }
    }
}
