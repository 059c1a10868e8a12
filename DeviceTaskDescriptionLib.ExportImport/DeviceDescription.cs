using System;

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс-описатель прибора
    /// </summary>
    [Serializable]
    public class DeviceDescription:DescriptionBase
    {
        /// <summary>
        /// Имя прибора
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Ид модели прибора
        /// </summary>
        public long IdModel { get; set; }

        /// <summary>
        /// Статус
        /// </summary>
        public int Status { get; set; }
    }
}
