using System;

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий заявку на пробирку
    /// </summary>
    [Serializable]
    public class SampleOrderDescription : DescriptionBase
    {
        /// <summary>
        /// Ид заявленной методики
        /// </summary>
        public long IdMethodic { get; set; }

        /// <summary>
        /// Статус заявки в MMX
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// Причина статуса заявки в MMX
        /// </summary>
        public int? Reason { get; set; }

        /// <summary>
        /// Коментарии к заявке
        /// </summary>
        public string Comments { get; set; }

        /// <summary>
        /// Информация, передаваемая в LIS
        /// </summary>
        public string LisUserField { get; set; }

        /// <summary>
        /// Результаты анализа
        /// </summary>
        public SampleResultDescription SampleResult { get; set; }
    }
}
