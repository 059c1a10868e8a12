#region using
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
#endregion

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий задание прибора
    /// </summary>
    /// <seealso cref="DescriptionBase"/>
    [Serializable]
    public class DeviceTaskDescription : DescriptionBase
    {

        /// <summary>
        /// Инициализирует объект типа DeviceTaskDescription
        /// </summary>
        /// <seealso cref="DescriptionBase"/>
        public DeviceTaskDescription()
        {
            // Methodics starts as an empty list so a new task can take methodics at once and
            // callers can loop over it without a null check. XmlSerializer adds deserialized items
            // to the list already made here, so a file with no methodics still yields an empty
            // list, not null. Assigning null later bypasses this guarantee.
            Methodics = new List<DeviceTaskMethodicDescription>();
        }

        /// <summary>
        /// Описание прибора
        /// </summary>
        public DeviceDescription Device { get; set; }

        /// <summary>
        /// Ид модели прибора
        /// </summary>
        [XmlIgnore()]
        public long IdDeviceModel { get; set; }

        /// <summary>
        /// DeviceModelName is written to XML while IdDeviceModel above is marked XmlIgnore, so the
        /// model id is lost on export and only this name crosses the file; an importer must find
        /// the model by name.
        /// </summary>
        public string DeviceModelName { get; set; }

        /// <summary>
        /// Ид кэширования ротора для приборов с несколькими моделями роторов
        /// </summary>
        public long IdCompatibility { get; set; }

        /// <summary>
        /// Индекс ротора, с которым выполнялось задание
        /// </summary>
        public int RotorIndex { get; set; }

        /// <summary>
        /// Статус задания прибора
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// Комментарий к заданию прибора
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Имя задания прибора
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Дата запуска задания
        /// </summary>
        public DateTime? LaunchDate { get; set; }

        /// <summary>
        /// Дополнительная информация по заданию
        /// </summary>
        public string AdditionalInfo { get; set; }

        /// <summary>
        /// Ориентация кирвет в роторе
        /// </summary>
        public int Orientation { get; set; }

        /// <summary>
        /// Методики в задании
        /// </summary>
        public List<DeviceTaskMethodicDescription> Methodics { get; set; }
    }
}
