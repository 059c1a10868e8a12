namespace Cfx96.CalculationSettings
{
    /// <summary>
    /// View model of the calculation settings of a CFX 96 channel. The view edits Settings in
    /// place; Text is the settings as the methodic stores them.
    /// </summary>
    public class vmSettings : Utilities.MVVM.MultiViewWorkspace<viewSettings>, DeviceDriverLib.ICalculationSettings
    {
        private PriviNorCfx96CalculationSettings _settings = new PriviNorCfx96CalculationSettings();

        public PriviNorCfx96CalculationSettings Settings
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
                _settings = DeviceDriverLib.CalculationSettings.CreateFromString<PriviNorCfx96CalculationSettings>(value) ?? new PriviNorCfx96CalculationSettings();
                OnPropertyChanged<vmSettings>(o => o.Settings);
                OnPropertyChanged<vmSettings>(o => o.Text);
            }
        }
    }
}
