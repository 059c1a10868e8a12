#region using
using System;
#endregion

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий пациента
    /// </summary>
    [Serializable]
    public class PatientDescription : DescriptionBase
    {
        /// <summary>
        /// Полное описание пациента
        /// </summary>
        public string Info { get; set; }

        /// <summary>
        /// Дополнительная информация о пациенте
        /// </summary>
        public string AdditionalInfo { get; set; }

        /// <summary>
        /// Внешний ид пациента
        /// </summary>
        public string ExternalId { get; set; }

        /// <summary>
        /// Пол пациента
        /// </summary>
        public int Sex { get; set; }

        /// <summary>
        /// День рождения пациента
        /// </summary>
        public DateTime? Birthday { get; set; }

        /// <summary>
        /// ИД для LIS
        /// </summary>
        public string LisId { get; set; }
    }
}
