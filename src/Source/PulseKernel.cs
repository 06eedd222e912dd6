/*
 * Hosts the Pulse kernel. It registers two WorkerProcess instances, a ScheduleTasksProcess and a
 * NonQueuedTaskWorkerProcess, sets a sixty-second restart delay, and logs unobserved task
 * exceptions. Alongside these processes, a System.Timers timer fires every sixty seconds while the
 * host runs. Each tick sweeps undelivered direct messages and notifies every conversation member
 * not yet marked delivered. Each notification runs under a temporary context for the recipient,
 * which is restored afterwards, and a failure for one member is traced without stopping the sweep.
 */
using System;
using System.Diagnostics;
using Neudesic.Kernel;
using System.Threading.Tasks;
using Trace = Neudesic.Diagnostics.DiagnosticUtility;
using System.Timers;

namespace Pulse.Kernel
{
	public class PulseKernel : KernelHost
	{
		/// <summary>
		/// The interval is in milliseconds, and AutoReset defaults to true, so the timer keeps
		/// firing until it is stopped.
		/// </summary>
		private Timer _undeliveredTimer = new Timer(60000);
		private int _delivering;						// 1 while a pass runs, so a late pass does not overlap it

		public PulseKernel()
		{
			// Traces each inner exception of the flattened aggregate with id 0, then marks the
			// exception observed.
			TaskScheduler.UnobservedTaskException += (sender, args) =>
			   {
				   foreach (var ex in args.Exception.Flatten().InnerExceptions)
					   Diag.Utility.Trace(TraceEventType.Error, 0, ex, null, "Observed exception: " + ex.Message);

				   args.SetObserved();
			   };

			RestartDelay = 60000;				// Restart after sixty seconds on crash
			Processes.Add(new WorkerProcess());
			Processes.Add(new WorkerProcess());
			Processes.Add(new ScheduleTasksProcess());
			Processes.Add(new NonQueuedTaskWorkerProcess());
		}

		protected override void OnStart()
		{
			base.OnStart();

			_undeliveredTimer.Elapsed += new ElapsedEventHandler(undeliveredTimer_Elapsed);
			

			_undeliveredTimer.Start();
			
		}

		protected override void OnStop()
		{
			base.OnStop();

			_undeliveredTimer.Stop();
		}

		void undeliveredTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// Exchange sets the flag and returns its old value; a 1 means an earlier pass is still
			// running, so this tick returns.
			if (System.Threading.Interlocked.Exchange(ref _delivering, 1) == 1)
				return;
			try
			{
				var undeliveredMessages = Backend.Current.Feeds.ListUndeliveredDirectMessages();
				foreach (var message in undeliveredMessages)
				{
					var members = Backend.Current.Feeds.ListUndeliveredConversationMembers(message.Id);
					foreach (var account in members)
					{
						// Members already delivered are skipped, so a pass after a partial failure
						// notifies only the ones left.
						if (!Backend.Current.Feeds.IsDelivered(message, account))
						{
							// The message and conversation are read after the switch, while the
							// recipient's security and feed context is current.
							var oldContext = PulseContext.Current;
							PulseContext.SetCurrentContext(new PulseContext(
									new SecurityContext(account, false, false, null, null),
									new FeedContext(Backend.Current.Feeds.GetPrimaryAccountFeedFilter(account))));

							try
							{
								var dm = Backend.Current.Feeds.GetDirectMessage(message.Id);
								var conversation = Backend.Current.Feeds.GetConversation(dm.ConversationId);
							Backend.Current.Feeds.Notify(conversation, dm, account);

							Diag.Utility.Trace(TraceEventType.Information, (int)Diag.TraceIds.WorkerSendEmail, null, null, "Marking conversation delivered {0}", conversation.Id);
								// The pair is marked delivered only after Notify returns, so a
								// failed notify leaves it for the next pass.
								Backend.Current.Feeds.MarkDelivered(dm, account, "Email");
							}
							catch (Exception ex)
							{
								Diag.Utility.Trace(TraceEventType.Error, (int)Diag.TraceIds.WorkerSendEmail, ex, null, "Failed to notify {0} of direct message {1}", account.Id, message.Id);
							}
							finally
							{
								// The previous context is restored even when notifying fails, so
								// the next member starts from the same context.
								PulseContext.SetCurrentContext(oldContext);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				// A failure outside a single notification, such as listing messages, ends the
				// whole pass.
				Diag.Utility.Trace(TraceEventType.Error, (int)Diag.TraceIds.WorkerSendEmail, null, null, "Unhandled exception processing undelivered messages {0}", ex.ToString());
			}
			finally
			{
				// The flag is cleared in finally, so a pass that fails does not block later ticks.
				_delivering = 0;
			}

		}
	}
}
