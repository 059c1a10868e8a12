namespace RotorGeneBase.CalculationSettings
{
    /// <summary>
    /// Настройки обработки канала Rotor-Gene: порог, фильтрация NTC, поправка Ct.
    /// Хранятся текстом XML в MethodicChannelProcessingSettings.CalculationSettings.
    /// </summary>
    public class RotorGeneCalculationSettings : DeviceDriverLib.CalculationSettings
    {
    }
}
