using System;

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий отдельный результат анализа
    /// </summary>
    [Serializable]
    public class SampleResultSetDescription:DescriptionBase
    {
        /// <summary>
        /// Значение результата
        /// </summary>
        public string ResultValue { get; set; }

        /// <summary>
        /// Имя теста
        /// </summary>
        public string TestName { get; set; }

        /// <summary>
        /// Порядковый номер теста в методике
        /// </summary>
        public int TestOrderNum { get; set; }

        /// <summary>
        /// Ошибка при вычислении теста
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Ид теста
        /// </summary>
        public long IdTest { get; set; }

        /// <summary>
        /// Ид значения, если задано
        /// </summary>
        public long? IdEnum { get; set; }

        /// <summary>
        /// Признак ошибки при вычислении теста
        /// </summary>
        public bool IsError { get; set; }
    }
}
