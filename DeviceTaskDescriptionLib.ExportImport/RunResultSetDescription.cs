using System;

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий отдельный тест
    /// </summary>
    [Serializable]
    public class RunResultSetDescription:DescriptionBase
    {
        /// <summary>
        /// Ид результата, источника измерения
        /// </summary>
        public long IdResult { get; set; }

        /// <summary>
        /// Значение теста
        /// </summary>
        public string ResultValue { get; set; }

        /// <summary>
        /// Сообщение об ошибке
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Ид теста
        /// </summary>
        public long IdTest { get; set; }

        /// <summary>
        /// Ид значения перечисления, если задан
        /// </summary>
        public long? IdEnum { get; set; }

        /// <summary>
        /// Признак ошибки при расчете теста
        /// </summary>
        public bool IsError { get; set; }
    }
}
