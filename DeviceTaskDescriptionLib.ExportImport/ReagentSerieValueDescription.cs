using System;

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий кусочек серии калибровочных реагентов
    /// </summary>
    [Serializable]
    public class ReagentSerieValueDescription : DescriptionBase
    {
        /// <summary>
        /// Ид серии
        /// </summary>
        public long IdSerie { get; set; }

        /// <summary>
        /// Ид конфигурационного параметра
        /// </summary>
        public long IdConfParam { get; set; }

        /// <summary>
        /// Значение параметра
        /// </summary>
        public string Value { get; set; }
    }

}
