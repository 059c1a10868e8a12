#region using
using System;
using System.Collections.Generic;
#endregion

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий результат анализа
    /// </summary>
    [Serializable]
    public class RunResultDescription : DescriptionBase
    {
        /// <summary>
        /// Инициализирует объект типа RunResultDescription
        /// </summary>
        public RunResultDescription()
        {
            // Values starts empty so a run result with no tests stays a usable empty list after
            // XML import, never null.
            Values = new List<RunResultSetDescription>();
        }

        /// <summary>
        /// Ид методики задания прибора
        /// </summary>
        public long IdTaskMethodic { get; set; }


        /// <summary>
        /// Ид задания прибора, к которому привязаны результаты
        /// </summary>
        public long IdTask { get; set; }

        /// <summary>
        /// Ид повтора реагента
        /// </summary>
        public long IdReagentRepeat { get; set; }

        /// <summary>
        /// Тесты
        /// </summary>
        public List<RunResultSetDescription> Values { get; set; }
    }
}
