/*
 * Calls the backend scheduler's ScheduleTasks from a threading timer, once at start and then every
 * TimerPeriod (sixty seconds by default). A lock taken with TryEnter drops a tick while the
 * previous tick still runs, so calls never overlap. An exception from scheduling is traced and
 * crashes the process. Crashing or stopping disposes the timer.
 */
using System;
using Neudesic.Kernel;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.Mail;
using System.Threading;
using Neudesic.Scheduling;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Pulse.Kernel
{
	public class ScheduleTasksProcess : KernelProcess
	{
		Timer _timer;
		TimeSpan _timerPeriod;
		bool _started = false;

		public TimeSpan TimerPeriod 
		{ 
			get { return _timerPeriod; }
			set
			{
				// The period is read only in OnStart when the timer is built, so it is fixed once
				// the process has started.
				if (_started)
					throw new Exception("Cannot set ScheduleTasksProcess.TimerPeriod after AgentJobProcess has started");

				_timerPeriod = value;
			}
		}

		public ScheduleTasksProcess()
		{
			TimerPeriod = TimeSpan.FromSeconds(60);
		}

		object _syncLock = new object();

		void timer_Elapsed(object state)
		{
			// TryEnter returns false at once instead of blocking when an earlier tick holds the
			// lock, and this tick then does nothing.
			if (Monitor.TryEnter(_syncLock))
				try
				{
					// With no connection strings the tick returns early, and the finally still
					// releases the lock.
					if (String.IsNullOrEmpty(PulseConfiguration.Current.ConnectionString) || String.IsNullOrEmpty(PulseConfiguration.Current.QueueConnectionString))
					{
						return;
					}

					try
					{
						Backend.Current.Scheduler.ScheduleTasks();
					}
					catch (Exception ex)
					{
						Diag.Utility.Trace(TraceEventType.Error, (int)Diag.TraceIds.ScheduleTasksProcessTimerElapsed, ex, null, "Exception encountered in ScheduleTasksProcess.timer_Elapsed()");
						Crash();
						
					}
				}
				finally
				{
					Monitor.Exit(_syncLock);
				}
		}

		protected override void OnCrashing()
		{
			if (_timer != null)
			{
				_timer.Dispose();
				_timer = null;
			}

			base.OnCrashing();
		}

		protected override void OnCrashed()
		{
			base.OnCrashed();
		}

		protected override void OnStart()
		{
			base.OnStart();
			_started = true;
			// A due time of zero fires the first tick right away on a pool thread.
			_timer = new Timer(timer_Elapsed, null, TimeSpan.Zero, _timerPeriod);
		}

		protected override void OnStop()
		{
			if (_timer != null)
			{
				_timer.Dispose();
				_timer = null;
			}

			base.OnStop();
		}

	}
}
