/*
 * Gives the kernel's processes one shared trace utility, which writes to a trace source named
 * "Pulse.Kernel". That source passes only Error and Critical events. It also defines fixed event
 * ids, and extension overloads that attach a scheduled-task id and a run id to a trace. Those
 * overloads wrap the two ids in a scheduling trace data object and pass it as a dictionary,
 * together with the exception, the format and the arguments.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Pulse.Kernel
{
	using Neudesic.Scheduling;
	using Neudesic.Scheduling.Diagnostics;
	using Neudesic.Diagnostics;
	using System.Runtime.ExceptionServices;
	using ICSharpCode.SharpZipLib.Zip;

	class Diag
	{
		static DiagnosticUtility _utility = new DiagnosticUtility(new TraceSource("Pulse.Kernel", SourceLevels.Error));

		public static DiagnosticUtility Utility
		{
			get { return _utility; }
		}

		/// <summary>
		/// Ids run consecutively from 11001, and callers cast them to int when tracing.
		/// </summary>
		public enum TraceIds
		{
			WorkerPollingSystemFeed = 11001,
			ScheduleTasksProcessTimerElapsed = 11002,

			WorkerSendEmail = 11003,
			WorkerDeliverPending = 11004,
			WorkerNotifyActivityDeliver = 11005,
			WorkerUploadToCDN = 11006,
			WorkerDailyDigest = 11007,
			WorkerScheduleDailyDigest = 11008,
			WorkerCleanupScheduledTaskRuns = 11009,
			WorkerArchiveMessages = 11010,
			WorkerIncomingMailPoll = 11011,
			WorkerAccountSync = 11012,
			WorkerEncodeVideo = 11013,
			WorkerProcessUnhandledException = 11014,
			WorkerProcessUnexpectedState = 11015,

			NonQueuedTaskWorkerProcessUnhandledException = 11016,
			NonQueuedTaskWorkerProcessUnexpectedState = 11017,
		}
	}

	static class DiagnosticsUtilityExtensions
	{
		/// <summary>
		/// Forwards with a null exception to the overload below, so a trace without an exception
		/// still carries both ids.
		/// </summary>
		public static void Trace(this DiagnosticUtility util, TraceEventType eventType, int id, Guid? scheduledTaskId, Guid? scheduledTaskRunId, string format, params object[] args)
		{ util.Trace(eventType, id, null, scheduledTaskId, scheduledTaskRunId, format, args); }

		public static void Trace(this DiagnosticUtility util, TraceEventType eventType, int id, Exception ex, Guid? scheduledTaskId, Guid? scheduledTaskRunId, string format, params object[] args)
		{
			var data = new NeudesicSchedulingTraceData { ScheduledTaskId = scheduledTaskId, ScheduledTaskRunId = scheduledTaskRunId };
			util.Trace(eventType, id, ex, data.ToDictionary(), format, args);
		}
	}

}
