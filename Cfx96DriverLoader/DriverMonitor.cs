/*
 * Defines a plate position record whose zero-based Key is derived from its one-based PositionNum,
 * and a monitor that subscribes to a PriviNorCfx96DriverLoader's run, status, measurement, message
 * and log events in its constructor and re-raises each of them to its own subscribers. Because the
 * monitor is a MarshalByRefObject with an infinite remoting lease, a client in another application
 * domain can hold it for as long as it needs and receive the loader's notifications through it.
 */
using System;
using System.Windows.Forms;
using Cfx96DriverLoader.DataExchange;

namespace Cfx96DriverLoader
{
    [Serializable]
    public class DTMPosition
    {
        private int positionNum;
        private int key;
        public string FullId { get; set; }

        public string ReagentName { get; set; }

        /// <summary>
        /// Setting the one-based position also sets the zero-based Key, so position 5 gives Key 4;
        /// Key has no setter of its own and stays 0 until PositionNum is set.
        /// </summary>
        public int PositionNum
        {
            get { return positionNum; }
            set
            {
                positionNum = value;                
                key = value - 1;
            }
        }

        public int Key
        {
            get { return key; }
        }
    }

    [Serializable]
    public class PriviNorCfx96DriverMonitor : MarshalByRefObject, ICfxDriverMonitor
    {
        /// <summary>
        /// Setting InitialLeaseTime to zero makes the remoting lease never expire, so the proxy is
        /// not disconnected between calls; RenewOnCallTime then has no effect.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            var lease = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
            lease.RenewOnCallTime = TimeSpan.FromSeconds(0);
            lease.InitialLeaseTime = TimeSpan.FromSeconds(0);
            return lease;
        }
        
        /// <summary>
        /// Each forwarded loader event is wired here once, and none is ever unsubscribed, so the
        /// loader keeps this monitor alive for as long as the loader itself lives.
        /// </summary>
        public PriviNorCfx96DriverMonitor(PriviNorCfx96DriverLoader driverLoader)
        {
            driverLoader.RunFinished += driverLoader_RunFinished;
            driverLoader.RunPaused += driverLoader_RunPaused;
            driverLoader.RunResumed += driverLoader_RunResumed;
            driverLoader.RunStarted += driverLoader_RunStarted;
            driverLoader.RunStatusChanged += driverLoader_RunStatusChanged;
            driverLoader.MeasureDataChanged += driverLoader_MeasureDataChanged;
            driverLoader.NeedMessageShow += driverLoader_NeedMessageShow;
            // Log messages are routed through Log so they reach this monitor's NeedLog
            // subscribers.
            driverLoader.NeedLog += Log;
        }

		public event Action<string> NeedLog;
		void Log(string message)
		{
			if (NeedLog != null)
				NeedLog(message);
		}

        public event Action<bool, string> RunFinished;
        public event EventHandler RunPaused;
        public event EventHandler RunResumed;
        public event EventHandler RunStarted;

        public delegate bool CanDoDelegate(string message);

        public event CanDoDelegate CalibrationDataExpired;

        public event CanDoDelegate WellFactorDataExpired;

        public event Action<PriviNorCfx96ExperimentStatusData> RunStatusChanged;
        public event Action<PriviNorCfx96MeasureData> MeasureDataChanged;
        public event Func<string, MessageBoxButtons, MessageBoxIcon, DialogResult> NeedMessageShow;
        

        /// <summary>
        /// Returns the subscriber's answer, or DialogResult.No when nobody is listening, so the
        /// loader treats an unanswered prompt as a refusal.
        /// </summary>
        private DialogResult driverLoader_NeedMessageShow(string message, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            if (NeedMessageShow != null)
                return NeedMessageShow(message, buttons, icon);
            return DialogResult.No;
        }

		private void driverLoader_MeasureDataChanged(PriviNorCfx96MeasureData measureData)
        {
            if (MeasureDataChanged != null)
                MeasureDataChanged(measureData);
        }

        private bool driverLoader_CalibrationDataExpired(string message)
        {
            return CalibrationDataExpired != null && CalibrationDataExpired(message);
        }

        private bool driverLoader_WellFactorDataExpired(string message)
        {
            return WellFactorDataExpired != null && WellFactorDataExpired(message);
        }

        private void driverLoader_RunStatusChanged(PriviNorCfx96ExperimentStatusData statusData)
        {
            if (RunStatusChanged != null) 
                RunStatusChanged(statusData);
        }

        /// <summary>
        /// The run started, resumed and paused events are re-raised with this monitor as sender and
        /// empty event args, so subscribers never see the loader or its original arguments.
        /// </summary>
        private void driverLoader_RunStarted(object sender, EventArgs e)
        {
            if (RunStarted != null)
                RunStarted(this, EventArgs.Empty);
        }

        private void driverLoader_RunResumed(object sender, EventArgs e)
        {
            if (RunResumed != null)
                RunResumed(this, EventArgs.Empty);
        }

        private void driverLoader_RunPaused(object sender, EventArgs e)
        {
            if (RunPaused != null)
                RunPaused(this, EventArgs.Empty);
        }

        private void driverLoader_RunFinished(bool isSuccess, string info)
        {
            if (RunFinished != null)
                RunFinished(isSuccess, info);
        }

        
    }
}
