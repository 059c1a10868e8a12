using System;

namespace RotorGeneBase
{
    /// <summary>
    /// Драйвер Rotor-Gene, как его видит основная программа.
    /// </summary>
    public interface IRotorGeneBase
    {
        /// <summary>
        /// Ротор запущен.
        /// </summary>
        event Action RunStarted;
    }
}
