/*
 * Runs a PulseWorker on a background task for the life of the kernel process: OnStart creates the
 * cancellation source and starts the task, OnStop and OnCrashing cancel it, and a continuation
 * traces a faulted run and calls Crash. If either connection string is empty, the task returns at
 * once and does no work.
 */
using System;
using System.Diagnostics;
using Neudesic.Kernel;
using System.Threading;
using System.Threading.Tasks;

namespace Pulse.Kernel
{
	public class WorkerProcess : KernelProcess
	{
		Task _task;
		CancellationTokenSource _cancel;

		void task(CancellationToken ct)
		{
			if (String.IsNullOrEmpty(PulseConfiguration.Current.ConnectionString) || String.IsNullOrEmpty(PulseConfiguration.Current.QueueConnectionString))
				return;

			new PulseWorker(Backend.Current.Scheduler, "PulseQueue", PulseConfiguration.Current.WorkerMaxRequests).ExecuteQueuedTasks(ct);
		}

		void cleanup(Task task)
		{
			if (task.Status == TaskStatus.Faulted)
			{
				Diag.Utility.Trace(TraceEventType.Critical, (int)Diag.TraceIds.WorkerProcessUnhandledException, task.Exception, null, "WorkerProcess encountered unhandled exception and has terminated.");
				Crash();
			}
		}

		protected override void OnCrashing()
		{
			_cancel.Cancel();
		}

		protected override void OnStart()
		{
			_cancel = new CancellationTokenSource();
			_task = Task.Factory.StartNew(() => task(_cancel.Token), _cancel.Token).ContinueWith(t => cleanup(t));
		}

		protected override void OnStop()
		{
			_cancel.Cancel();
			// _task is the continuation, so Stop returns only after cleanup has run.
			_task.Wait();
		}
	}
}
