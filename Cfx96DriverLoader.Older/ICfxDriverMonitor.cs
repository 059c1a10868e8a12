/*
 * Declares the same eight events as the manager contract, with matching signatures, letting a
 * consumer subscribe without the control methods.
 */
namespace Cfx96DriverLoader
{
    using System;
    using System.Windows.Forms;

    using Cfx96DriverLoader.DataExchange;

    public interface ICfxDriverMonitor
    {
        event Action<string> NeedLog;

        event Action<bool, string> RunFinished;

        event EventHandler RunPaused;

        event EventHandler RunResumed;

        event EventHandler RunStarted;

        event Action<PriviNorCfx96ExperimentStatusData> RunStatusChanged;

        event Action<PriviNorCfx96MeasureData> MeasureDataChanged;

        event Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> NeedMessageShow;
    }
}
