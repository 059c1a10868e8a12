/*
 * Relays a driver manager's run, measurement and message events to this object's own subscribers.
 * The constructor hooks a private handler onto each of seven driver events, and each handler
 * passes the call on through a private delegate field when that field is non-null. Subscribers
 * reach those fields through custom add/remove accessors. Deriving from MarshalByRefObject lets
 * remoting clients hold a proxy, and the lease override sets how long the remote object lives.
 */
using Cfx96DriverBridge.Properties;
using Cfx96DriverLoader;
using Cfx96DriverLoader.DataExchange;
using System;
using System.Windows.Forms;

namespace Cfx96DriverBridge
{
    public class CfxBridgeMonitor : MarshalByRefObject, ICfxDriverMonitor
    {
        public override object InitializeLifetimeService()
        {
            var lease = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();

            // The zero renew-on-call time means calls add no extra time to the lease.
            lease.RenewOnCallTime = TimeSpan.FromSeconds(0);
            // A zero initial lease time gives the lease no expiry, so remoting does not disconnect
            // this object after an idle period.
            lease.InitialLeaseTime = TimeSpan.FromSeconds(0);

            return lease;
        }

        /// <summary>
        /// Subscribing here is the only link to the driver, so a monitor created after a run starts
        /// misses the earlier events; a null driverLoader throws on the first subscription.
        /// </summary>
        public CfxBridgeMonitor(ICfxDriverManager driverLoader)
        {
            driverLoader.RunFinished += driverLoader_RunFinished;
            driverLoader.RunPaused += driverLoader_RunPaused;
            driverLoader.RunResumed += driverLoader_RunResumed;
            driverLoader.RunStarted += driverLoader_RunStarted;
            driverLoader.RunStatusChanged += driverLoader_RunStatusChanged;
            driverLoader.MeasureDataChanged += driverLoader_MeasureDataChanged;
            driverLoader.NeedMessageShow += driverLoader_NeedMessageShow;
        }

        Action<string> _NeedLog;
        public event Action<string> NeedLog
        {
            // Assigning on first add and combining afterwards gives the same delegate as a plain
            // +=; every event below follows this pattern.
            add { if (_NeedLog == null) _NeedLog = value; else _NeedLog += value; }
            remove { _NeedLog -= value; }
        }
        /// <summary>
        /// Writes nothing when no one has subscribed to NeedLog.
        /// </summary>
        private void Log(string message)
        {
            if (_NeedLog != null)
            {
                _NeedLog(message);
            }
        }

        /// <summary>
        /// With several subscribers, the multicast Func returns the last handler's result, so only
        /// that answer reaches the driver.
        /// </summary>
        private DialogResult driverLoader_NeedMessageShow(string message, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (_NeedMessageShow != null)
                return _NeedMessageShow(message, buttons, icon);

            // With no subscriber to answer, the driver receives No, as if the user had declined.
            return DialogResult.No;
        }
        /// <summary>
        /// Passes the driver's measurement object on unchanged, on whatever thread the driver
        /// raises it.
        /// </summary>
        private void driverLoader_MeasureDataChanged(PriviNorCfx96MeasureData measureData)
        {
            if (_MeasureDataChanged != null)
                _MeasureDataChanged(measureData);
        }

        private void driverLoader_RunStatusChanged(PriviNorCfx96ExperimentStatusData statusData)
        {
            if (_RunStatusChanged != null)
            {
                _RunStatusChanged(statusData);
            }
        }

        /// <summary>
        /// Re-raises with this monitor as sender and empty args, so subscribers never see the
        /// driver's own sender or arguments; RunResumed and RunPaused do the same.
        /// </summary>
        private void driverLoader_RunStarted(object sender, EventArgs e)
        {
            if (_RunStarted != null)
            {
                _RunStarted(this, EventArgs.Empty);
            }
        }

        private void driverLoader_RunResumed(object sender, EventArgs e)
        {
            if (_RunResumed != null)
            {
                _RunResumed(this, EventArgs.Empty);
            }
        }

        private void driverLoader_RunPaused(object sender, EventArgs e)
        {
            if (_RunPaused != null)
            {
                _RunPaused(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Success flag and info text reach subscribers exactly as the driver supplied them.
        /// </summary>
        private void driverLoader_RunFinished(bool isSuccess, string info)
        {
            if (_RunFinished != null)
                _RunFinished(isSuccess, info);
        }

        Action<bool, string> _RunFinished;
        public event Action<bool, string> RunFinished
        {
            add { if (_RunFinished == null) _RunFinished = value; else _RunFinished += value; }
            // The null check changes nothing, because removing from a null delegate also yields
            // null.
            remove { if (_RunFinished != null) _RunFinished -= value; }
        }

        EventHandler _RunPaused;
        public event EventHandler RunPaused
        {
            add { if (_RunPaused == null) _RunPaused = value; else _RunPaused += value; }
            remove { if (_RunPaused != null) _RunPaused -= value; }
        }

        EventHandler _RunResumed;
        public event EventHandler RunResumed
        {
            add { if (_RunResumed == null) _RunResumed = value; else _RunResumed += value; }
            remove { if (_RunResumed != null) _RunResumed -= value; }

        }

        EventHandler _RunStarted;
        public event EventHandler RunStarted
        {
            add { if (_RunStarted == null) _RunStarted = value; else _RunStarted += value; }
            remove { if (_RunStarted != null) _RunStarted -= value; }
        }

        PriviNorCfx96DriverMonitor.CanDoDelegate _CalibrationDataExpired;
        /// <summary>
        /// Uses the CanDoDelegate type nested in PriviNorCfx96DriverMonitor, not the one declared
        /// at the end of this class.
        /// </summary>
        public event PriviNorCfx96DriverMonitor.CanDoDelegate CalibrationDataExpired
        {
            add { if (_CalibrationDataExpired == null) _CalibrationDataExpired = value; else _CalibrationDataExpired += value; }
            remove { if (_CalibrationDataExpired != null) _CalibrationDataExpired -= value; }
        }

        PriviNorCfx96DriverMonitor.CanDoDelegate _WellFactorDataExpired;
        public event PriviNorCfx96DriverMonitor.CanDoDelegate WellFactorDataExpired
        {
            add { if (_WellFactorDataExpired == null) _WellFactorDataExpired = value; else _WellFactorDataExpired += value; }
            remove { if (_WellFactorDataExpired != null) _WellFactorDataExpired -= value; }
        }

        Action<PriviNorCfx96ExperimentStatusData> _RunStatusChanged;
        public event Action<PriviNorCfx96ExperimentStatusData> RunStatusChanged
        {
            add { if (_RunStatusChanged == null) _RunStatusChanged = value; else _RunStatusChanged += value; }
            remove { if (_RunStatusChanged != null) _RunStatusChanged -= value; }
        }

        Action<PriviNorCfx96MeasureData> _MeasureDataChanged;
        public event Action<PriviNorCfx96MeasureData> MeasureDataChanged
        {
            add { if (_MeasureDataChanged == null) _MeasureDataChanged = value; else _MeasureDataChanged += value; }
            remove { if (_MeasureDataChanged != null) _MeasureDataChanged -= value; }
        }

        Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> _NeedMessageShow;
        /// <summary>
        /// Unlike the other events, handlers here return a DialogResult, which
        /// driverLoader_NeedMessageShow passes back to the driver.
        /// </summary>
        public event Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> NeedMessageShow
        {
            add { if (_NeedMessageShow == null) _NeedMessageShow = value; else _NeedMessageShow += value; }
            remove { if (_NeedMessageShow != null) _NeedMessageShow -= value; }
        }

        /// <summary>
        /// A bool-returning delegate that takes a message string; this class's fields do not use
        /// it.
        /// </summary>
        public delegate bool CanDoDelegate(string message);
    }
}
