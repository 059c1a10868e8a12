#region using
using System;
using System.Collections.Generic;
#endregion

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий методику задания прибора
    /// </summary>
    /// <seealso cref="DescriptionBase"/>
    [Serializable]
    public class DeviceTaskMethodicDescription : DescriptionBase
    {
        /// <summary>
        /// Инициализирует объект типа DeviceTaskMethodicDescription
        /// </summary>
        /// <seealso cref="DescriptionBase"/>
        public DeviceTaskMethodicDescription()
        {
            // Every child list starts empty so a new methodic can be filled at once and readers
            // never meet null. XmlSerializer appends deserialized elements into these existing
            // lists, so a missing element in the file leaves its list empty rather than null.
            Samples = new List<DeviceTaskSampleDescription>();
            // Reagents holds reagent repeats; AdditionalResults refer to them by IdReagentRepeat,
            // as RunResults do, so ids here must match those used in the result lists.
            Reagents = new List<DeviceTaskReagentRepeatDescription>();
            // AdditionalResults carry IdDeviceTaskMethodic, which is expected to equal this
            // methodic's Id; nothing here enforces it.
            AdditionalResults = new List<AdditionalResultDescription>();
            // GraphComponentValues also carry IdDeviceTaskMethodic and are matched back to this
            // methodic by that id, not by their place in the tree.
            GraphComponentValues = new List<GraphComponentValueDescription>();
            // RunResults carry both IdTaskMethodic and IdTask, which are expected to agree with
            // this Id and IdTask.
            RunResults = new List<RunResultDescription>();
        }

        /// <summary>
        /// Ид задания прибора
        /// </summary>
        public long IdTask { get; set; }

        /// <summary>
        /// Ид методики
        /// </summary>
        public long IdMethodic { get; set; }

        /// <summary>
        /// Серия тестовых
        /// Если не задана, то не используется
        /// </summary>
        public ReagentSerieDescription ReagentSerie { get; set; }

        /// <summary>
        /// Режим работы реагентов
        /// </summary>
        public int ReagentsState { get; set; }

        /// <summary>
        /// Цвет методики
        /// </summary>
        public string Color { get; set; }

        /// <summary>
        /// Статус методики в задании прибора
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// Сообщение об ошибке при анализе по методике
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Дата публикации результатов
        /// </summary>
        public DateTime? PublicationDate { get; set; }

        /// <summary>
        /// Признак калибровочной методики
        /// </summary>
        public bool IsCalibrationMethodic { get; set; }

        /// <summary>
        /// Признак, указывающий, выполняется ли калибровка принудительно, если в настройках калибровка разрешена
        /// Если калибровка запрещена, то свойство не читается и не записывается
        /// </summary>
        public bool IsCalibrationForced { get; set; }

        /// <summary>
        /// Версия методики на момент задания
        /// </summary>
        public long MethodicVersion { get; set; }

        /// <summary>
        /// Короткое имя методики на момент создания задания
        /// </summary>
        public string MethodicShortName { get; set; }

        /// <summary>
        /// Признак использования пользовательских настроек обработки физической точки
        /// </summary>
        /// <remarks>
        /// =0 - не используются
        /// =1 - используются для обеих длин волн
        /// =2 - используются для первой длины волны
        /// =3 - используются для второй длины волны
        /// </remarks>
        public Int16 IsUseUserProcSettings { get; set; }

        /// <summary>
        /// Пробы в задании методики
        /// </summary>
        public List<DeviceTaskSampleDescription> Samples { get; set; }

        /// <summary>
        /// Реагенты, использованные в задании методики
        /// </summary>
        public List<DeviceTaskReagentRepeatDescription> Reagents { get; set; }

        /// <summary>
        /// Версия ПО прибора, с которой выполнялось задание
        /// </summary>
        public string ProgramVersion { get; set; }

        /// <summary>
        /// Безконтрольные тесты
        /// </summary>
        public List<AdditionalResultDescription> AdditionalResults { get; set; }

        /// <summary>
        /// Значения фигур
        /// </summary>
        public List<GraphComponentValueDescription> GraphComponentValues { get; set; }

        /// <summary>
        /// Значения тестов
        /// </summary>
        public List<RunResultDescription> RunResults { get; set; }

    }
}
