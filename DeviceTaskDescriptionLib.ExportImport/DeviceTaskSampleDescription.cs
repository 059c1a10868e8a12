#region using
using System;
using System.Collections.Generic;
#endregion

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий пробу в методике задания прибора
    /// </summary>
    /// <seealso cref="DescriptionBase"/>
    [Serializable]
    public class DeviceTaskSampleDescription : DescriptionBase
    {
        #region Constructors
        /// <summary>
        /// Инициализирует объект типа DeviceTaskSampleDescription
        /// </summary>
        /// <seealso cref="DescriptionBase"/>
        public DeviceTaskSampleDescription()
        {
            // Positions starts empty so a sample always has a list to add to and loop over. A
            // sample with an empty list was not placed in any position of the methodic;
            // XmlSerializer appends read positions to this list.
            Positions = new List<DeviceTaskMethodicPositionDescription>();
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Префикс штрих-кода пробы
        /// </summary>
        public string Prefix { get; set; }

        /// <summary>
        /// Номер штрих-кода пробы
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// Суффикс штрих-кода пробы
        /// </summary>
        public string Suffix { get; set; }

        /// <summary>
        /// Ид биоматериала
        /// </summary>
        public long IdBiomaterial { get; set; }

        /// <summary>
        /// Имя биоматериала на момент публикации задания
        /// </summary>
        public string BiomaterialName { get; set; }

        /// <summary>
        /// Пациент, которому принадлежит проба
        /// </summary>
        public PatientDescription Patient { get; set; }

        /// <summary>
        /// Информация о пробирке от отправителя
        /// </summary>
        public string SenderInfo { get; set; }

        /// <summary>
        /// Учреждение отправителя пробы
        /// </summary>
        public string SenderOrganization { get; set; }

        /// <summary>
        /// Дата отбора пробы
        /// </summary>
        public DateTime SamplingDate { get; set; }

        /// <summary>
        /// Дополнительная информация по пробе
        /// </summary>
        public string AdditionalInfo { get; set; }

        /// <summary>
        /// Заказ на анализ по пробе
        /// </summary>
        public SampleOrderDescription SampleOrder { get; set; }

        /// <summary>
        /// Признак наличия ошибки при запуске анализа пробы по методике
        /// </summary>
        public bool IsError { get; set; }

        /// <summary>
        /// Позиции методики, в которых анализировалась проба
        /// </summary>
        public List<DeviceTaskMethodicPositionDescription> Positions { get; set; }
        #endregion
    }
}
