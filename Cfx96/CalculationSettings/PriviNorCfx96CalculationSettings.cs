namespace Cfx96.CalculationSettings
{
    /// <summary>
    /// Настройки обработки канала CFX 96: порог, фильтрация NTC, поправка Ct.
    /// Хранятся текстом XML в MethodicChannelProcessingSettings.CalculationSettings.
    /// </summary>
    public class PriviNorCfx96CalculationSettings : DeviceDriverLib.CalculationSettings
    {
    }
}
