using System;
using System.Collections.Generic;

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    ///Класс, описывающий результат анализа пробы
    /// </summary>
    [Serializable]
    public class SampleResultDescription : DescriptionBase
    {
        /// <summary>
        /// Инициализирует объект типа SampleResultDescription
        /// </summary>
        public SampleResultDescription()
        {
            // Values starts empty so a sample result with no tests still gives an empty list after
            // XML import rather than null.
            Values = new List<SampleResultSetDescription>();
        }

        /// <summary>
        /// Статус результата калибровки
        /// </summary>
        public int ResultStatus { get; set; }

        /// <summary>
        /// Количество распечаток результата
        /// </summary>
        public int PrintsCount { get; set; }

        /// <summary>
        /// Результаты анализов
        /// </summary>
        public List<SampleResultSetDescription> Values { get; set; }
    }
}
