/*
 * Adds an extension that traces an event with the scheduled task and run ids and the account id in
 * its data. Event ids start at 12001 and count up, so PollingSystemFeeds is 12011.
 */
using System;
using System.Diagnostics;
using Neudesic.Diagnostics;
using Neudesic.Scheduling.Diagnostics;

namespace Pulse.Diagnostics {
    public static class PulseDiagnostics {
        public static void TraceAccountId(this DiagnosticUtility utility, TraceEventType eventType, int id, Guid accountId, Guid? scheduledTaskId, Guid? scheduledTaskRunId, string format, params object[] args) {
            var data = new NeudesicSchedulingTraceData { ScheduledTaskId = scheduledTaskId, ScheduledTaskRunId = scheduledTaskRunId }.ToDictionary();
            // Added after ToDictionary, so AccountId sits beside the scheduling keys.
            data["AccountId"] = accountId;
            utility.Trace(eventType, id, null, data, format, args);
        }
    }

    public enum PulseBackgroundEventId {
        SendMailMessage = 12001, DeliverPending, NotifyActivityDelivery, UploadDataToCdn, DailyDigest, ScheduleDailyDigest, CleanupScheduledTaskRuns,
        ArchiveMessages, MailPoll, MembershipSyncTask, PollingSystemFeeds
    }
}
