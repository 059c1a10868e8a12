using System;

namespace DeviceTaskDescriptionLib.ExportImport
{
    /// <summary>
    /// Класс, описывающий результат вычисления фигуры для пробирки
    /// </summary>
    [Serializable]
    public class GraphComponentValueDescription : DescriptionBase
    {
        /// <summary>
        /// Ид методики задания прибора, для которой рассчитана фигура
        /// </summary>
        public long IdDeviceTaskMethodic { get; set; }

        /// <summary>
        /// Ид фигуры в методике
        /// </summary>
        public long IdGraphComponent { get; set; }

        /// <summary>
        /// Координата X
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Координата Y
        /// </summary>
        public double Y { get; set; }
    }
}
