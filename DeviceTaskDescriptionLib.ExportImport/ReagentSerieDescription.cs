using System;
using System.Collections.Generic;

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий серию калибровочных реагентов
    /// </summary>
    [Serializable]
    public class ReagentSerieDescription : DescriptionBase
    {
        /// <summary>
        /// Инициализирует объект типа ReagentSerieDescription
        /// </summary>
        public ReagentSerieDescription()
        {
            // Values starts empty so a series without values serializes and reads back as an empty
            // list. Each value's IdSerie is expected to equal this series' Id.
            Values = new List<ReagentSerieValueDescription>();
        }

        /// <summary>
        /// Ид методики
        /// </summary>
        public long IdMetodic { get; set; }

        /// <summary>
        /// Серия выпуска
        /// </summary>
        public string Serie { get; set; }

        /// <summary>
        /// Срок годности серии
        /// </summary>
        public DateTime ExpirationOn { get; set; }

        /// <summary>
        /// Статус серии
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// Флаг серии
        /// </summary>
        public int Flags { get; set; }

        /// <summary>
        /// Значения серии
        /// </summary>
        public List<ReagentSerieValueDescription> Values { get; set; }
    }
}
