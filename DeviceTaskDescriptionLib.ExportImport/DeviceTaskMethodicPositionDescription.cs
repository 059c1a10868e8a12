using System;


namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий позицию отбора проб в методике задания прибора
    /// </summary>
    [Serializable]
    public class DeviceTaskMethodicPositionDescription : DescriptionBase
    {
        /// <summary>
        /// Номер позиции отбора проб в задании прибора
        /// </summary>
        public int PositionNum { get; set; }

        /// <summary>
        /// Строка кирветы, в которой отбиралась проба
        /// </summary>
        public int RowIndex { get; set; }

        /// <summary>
        /// Номер кирветы в строке пробирки, с которой отбиралась проба или объем отбора реагента
        /// </summary>
        public int ColumnIndex { get; set; }

        /// <summary>
        /// Цвет позиции для прибора, если не задан, берется цвет методики
        /// </summary>
        public string Color { get; set; }

        /// <summary>
        /// Ид реагентной смеси
        /// </summary>
        public long IdReactionMix { get; set; }

        /// <summary>
        /// Имя реагентной смеси
        /// </summary>
        public string ReactionMixName { get; set; }

        /// <summary>
        /// Порядок разбивки по позициям при выполнении задания
        /// </summary>
        public int PositionOrder { get; set; }
    }
}
