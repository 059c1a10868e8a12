using System;
using System.Collections.Generic;

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий использованный повтор реагента
    /// </summary>
    [Serializable]
    public class DeviceTaskReagentRepeatDescription : DescriptionBase
    {
        /// <summary>
        /// Инициализирует объект типа DeviceTaskReagentRepeatDescription
        /// </summary>
        public DeviceTaskReagentRepeatDescription()
        {
            // Positions starts empty so a reagent repeat with no positions serializes as an empty
            // list and reads back as one, never null. The same position objects may also appear
            // under samples.
            Positions = new List<DeviceTaskMethodicPositionDescription>();
        }

        /// <summary>
        /// Ид реагента из справочника реагентов
        /// </summary>
        public long IdReagent { get; set; }

        /// <summary>
        /// Имя реагента на момент публикации задания
        /// </summary>
        public string ReagentName { get; set; }

        /// <summary>
        /// Позиции методики, в которых был использован реагент
        /// </summary>
        public List<DeviceTaskMethodicPositionDescription> Positions { get; set; }
    }
}
