/*
 * Runs one background task that builds a PulseWorker over the backend scheduler and runs its
 * non-queued tasks until cancelled. OnStart creates the cancellation source and starts the task
 * with a continuation that checks the task's final state. OnStop and OnCrashing both cancel
 * through that same source, and OnStop then waits on the continuation. If either connection string
 * is empty, the task returns at once and ends as completed, with no crash.
 */
using System;
using Neudesic.Kernel;
using Neudesic.Scheduling;
using System.Threading;
using System.Threading.Tasks;

namespace Pulse.Kernel
{
	public class NonQueuedTaskWorkerProcess : KernelProcess
	{
		Task _task;
		CancellationTokenSource _cancel;

		public NonQueuedTaskWorkerProcess()
		{
		}

		void task(CancellationToken ct)
		{
			PulseWorker worker = null;

			// Throwing for the same token given to StartNew ends the task as Canceled rather than
			// Faulted, and cleanup ignores Canceled.
			if (ct.IsCancellationRequested)
				ct.ThrowIfCancellationRequested();

			if(String.IsNullOrEmpty(PulseConfiguration.Current.ConnectionString) || String.IsNullOrEmpty(PulseConfiguration.Current.QueueConnectionString))
			{
				return;
			}

			worker = new PulseWorker(Backend.Current.Scheduler, null, PulseConfiguration.Current.WorkerMaxRequests);

			worker.ExecuteNonQueuedTasks(ct);
		}

		void cleanup(Task task)
		{
			// A faulted task is traced as critical and then crashes the process, which runs
			// OnCrashing and cancels the token.
			if (task.Status == TaskStatus.Faulted)
			{
				Diag.Utility.Trace(System.Diagnostics.TraceEventType.Critical, (int)Diag.TraceIds.NonQueuedTaskWorkerProcessUnhandledException, task.Exception, null, "WorkerProcess encountered unhandled exception and has terminated.");
				Crash();
			}
			else
				if (task.Status == TaskStatus.Canceled)
					return;
				else
					if (task.Status == TaskStatus.RanToCompletion)
						return;
					else
					{
						// Any status other than the three final ones crashes the process first and
						// is traced afterwards as a warning.
						Crash();
						Diag.Utility.Trace(System.Diagnostics.TraceEventType.Warning, (int)Diag.TraceIds.NonQueuedTaskWorkerProcessUnexpectedState, task.Exception, null, "WorkerProcess encountered unexpected termination state '{0}'.", task.Status);
					}

		}

		protected override void OnCrashing()
		{
			if (_cancel != null) _cancel.Cancel();
		}

		protected override void OnStart()
		{
			base.OnStart();

			_cancel = new CancellationTokenSource();
			// _task holds the continuation, not the worker task, so OnStop's Wait returns only
			// after cleanup has run.
			_task = Task.Factory.StartNew(() => task(_cancel.Token), _cancel.Token).ContinueWith(t => cleanup(t));

		}

		protected override void OnStop()
		{

			if (_cancel != null)
			{
				_cancel.Cancel();
				_task.Wait();
			}

			base.OnStop();
		}

	}
}
