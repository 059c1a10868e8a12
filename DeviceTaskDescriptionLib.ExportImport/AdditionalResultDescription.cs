#region using
using System;
#endregion

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий значение безонтрольного теста для конкретной пробы
    /// </summary>
    [Serializable]
    public class AdditionalResultDescription : DescriptionBase
    {
        /// <summary>
        /// Ид методики задания прибора
        /// </summary>
        public long IdDeviceTaskMethodic { get; set; }

        /// <summary>
        /// Имя канала регистрации, в котором регистрировалась кривая
        /// </summary>
        public string ChannelName { get; set; }

        /// <summary>
        /// Ид реагентной смеси, для которой рассчитан безконтрольный тест
        /// Может быть не задан без поля IdSample, для случаев, когда тест рассчитан с разделением по позициям иных реагентов
        /// </summary>
        public long? IdReactionMix { get; set; }

        /// <summary>
        /// Ид пробы, для которой рассчитан безконтрольный тест
        /// Может быть не задан без поля IdReactionMix, для случаев, когда тест рассчитан с разделением по пробам
        /// </summary>
        public long? IdSample { get; set; }

        /// <summary>
        /// Ид повтора реагента, которому соответствует тест
        /// </summary>
        public long? IdReagentRepeat { get; set; }

        /// <summary>
        /// Значение теста
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Имя параметра функции результата
        /// </summary>
        public string ResultFunctionParameterName { get; set; }

        /// <summary>
        /// Позиция, в которой анализировалась проба
        /// </summary>
        public int? PositionNum { get; set; }
    }
}
