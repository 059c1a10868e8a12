#region using
using System;
#endregion

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Базовый класс для описателей прибора, задания прибора и результатов
    /// </summary>
    [Serializable]
    public class DescriptionBase
    {
        /// <summary>
        /// Ид сущности в рамках файла описания
        /// </summary>
        public long Id { get; set; }

        /// <summary>
        /// Дата создания сущности
        /// </summary>
        public DateTime CreatedOn { get; set; }



        /// <summary>
        /// Дата модификации сущности
        /// </summary>
        public DateTime ModifiedOn { get; set; }


        /// <summary>
        /// На кого записана сущность
        /// </summary>
        public string CreatedBy { get; set; }

        /// <summary>
        /// Кем изменена сущность
        /// </summary>
        public string ModifiedBy { get; set; }


    }
}
