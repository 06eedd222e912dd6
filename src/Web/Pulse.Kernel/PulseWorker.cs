/*
 * Runs the background work items that the scheduler hands to this worker, dispatching each one on
 * its numeric task type to a private handler. Most handlers read their input from the task's
 * ExtensionIds, call into Backend.Current, and write start and finish traces keyed by the task and
 * run ids. Several handlers install a PulseContext for the account the work is done on behalf of,
 * because notifications, digests and posts are built under that account's security and feed
 * context. System feed polling sends each JSON update through ProcessJson, which classifies it,
 * may impersonate a sender, and runs the matching StreamService call inside a
 * RestOperationContext.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using Neudesic.Identity.Synchronization;
using Neudesic.Scheduling;
using Neudesic.Scheduling.Data;

using Newtonsoft.Json;

using Pulse.Data;
using Pulse.Diagnostics;

using Diag = Pulse.Diagnostics.PulseDiagnostics;
using Activity = Pulse.Data.Activity;
using Pulse.Services;
using System.ServiceModel.Channels;

namespace Pulse.Kernel {
    public partial class PulseWorker : Worker {

        /// <summary>
        /// Generated once per worker instance and written into the account-sync and feed-poll
        /// traces, so log entries from different worker instances can be told apart.
        /// </summary>
        private Guid _diagnosticId = Guid.NewGuid();
        
        /// <summary>
        /// Constructor.
        /// </summary>
        public PulseWorker(Scheduler scheduler, string queueName, int maxRequests) : base(scheduler, queueName, maxRequests) {
        }

        /// <summary>
        /// Executes a task.
        /// </summary>
        /// <param name="task">Task to run.</param>
        public override void ExecuteTask(Task task, TaskRun run) {
            // TaskType is stored as an int. Any value with no case below, including one outside
            // the enum's range, reaches the default branch and throws NotSupportedException. The
            // SendTaskReminders handler takes neither the task nor the run.
            PulseTaskType type = (PulseTaskType)task.TaskType;
            switch (type) {
                case PulseTaskType.MembershipSyncTask: executeAccountSyncTask(task, run); break;
                case PulseTaskType.SystemFeedPollTask: executeSystemFeedPollTask(task, run); break;
                case PulseTaskType.IncomingMailPollTask: executeIncomingMailPoll(task, run); break;
                case PulseTaskType.ArchiveMessageTask: executeArchiveMessages(task, run); break;
                case PulseTaskType.CleanupScheduledTaskRunsTask: executeCleanupScheduledTaskRuns(task, run); break;
                case PulseTaskType.EmailLinksTask: executeSendEmail(task, run); break;
                case PulseTaskType.ScheduleDailyDigests: scheduleDailyDigests(task, run); break; 
                case PulseTaskType.DailyDigest: executeDailyDigest(task, run); break;
                case PulseTaskType.NotifyActivityDelivery: executeNotifyActivityDelivery(task, run); break;
                case PulseTaskType.DeliverPending: executeDeliverPending(task, run); break;
                case PulseTaskType.SendTaskReminders: executeSendTaskReminders(); break;
                case PulseTaskType.UploadDataToCdn: executeUploadDataToCdn(task, run); break;
                case PulseTaskType.EncodeVideo: executeEncodeVideo(task, run); break;
                case PulseTaskType.CleanLog: executeCleanLog(task, run); break;
                default: throw new NotSupportedException(string.Format("Unknown task of type '{0}'.", type));
            }
        }

        /// <summary>
        /// Cleans out the LogEntries table when it crosses a threshold.
        /// </summary>
        /// <param name="task">The task being run.</param>
        /// <param name="run">The task run.</param>
        private void executeCleanLog(Task task, TaskRun run) {
            // Does no tracing of its own. The threshold check and the deletion both happen inside
            // CleanLog.
            Backend.Current.Logs.CleanLog();
        }

        /// <summary>
        /// Sends an email from the queued email table.
        /// </summary>
        /// <param name="task">Task to run.</param>
        private void executeSendEmail(Task task, TaskRun run) {
            // The queued message is identified only by the MailMessageId extension id. A task
            // without it fails with NotSupportedException rather than being skipped.
            if (task.ExtensionIds.ContainsKey("MailMessageId")) {
                Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.SendMailMessage, task.Id, run.Id, "Starting SendMailMessage");
                // The task is passed along with the message id, so the mail service receives the
                // whole task and not just the id.
                Backend.Current.Mail.SendQueuedMailMessage(task.ExtensionIds["MailMessageId"], task);
                Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.SendMailMessage, task.Id, run.Id, "SendMailMessage done.");
            } else {
                throw new NotSupportedException("PulseWorker.executeSendEmail() Task must include MailMessageId for this PulseTaskType");
            }
        }

        /// <summary>
        /// Delivers pending activities to their feeds.
        /// </summary>
        /// <param name="task">Task to run.</param>
        private void executeDeliverPending(Task task, TaskRun run) {
            // Takes no input from the task. Every pending activity is delivered in one call, and
            // the task and run ids are used only for tracing.
            Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.DeliverPending, task.Id, run.Id, "Starting executeDeliverPending()");
            Backend.Current.Activities.DeliverPendingActivities();
            Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.DeliverPending, task.Id, run.Id, "Finished executeDeliverPending()");
        }

        /// <summary>
        /// Sends e-mails about missed threaded post replies.
        /// </summary>
        /// <param name="task">Task to run.</param>
        private void executeSendMissedConversationNotifications(Task task) {
        }

        /// <summary>
        /// Sends the activity notification for an activitydelivery asynchronously
        /// </summary>
        /// <param name="task">The Task object passed by the Worker queue</param>
        /// <param name="run">The TaskRun object passed by the Worker queue</param>
        private void executeNotifyActivityDelivery(Task task, TaskRun run) {

            // ActivityDeliveryId is required. Without it the method throws, which is outside the
            // try block, so that failure is not swallowed the way delivery errors below are.
            if (task.ExtensionIds.ContainsKey("ActivityDeliveryId")) {
                Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.NotifyActivityDelivery, task.Id, run.Id, "Starting notifyActivityDelivery()");
                System.Guid activityDeliveryId = task.ExtensionIds["ActivityDeliveryId"];
                // Any failure while loading, sending or marking the delivery is only traced and
                // not rethrown. The task run therefore completes, and the delivery keeps its
                // previous state.
                try {

                    ActivityDelivery activityDelivery = Backend.Current.Activities.GetActivityDelivery(activityDeliveryId);
                    // When the activity cannot be loaded, nothing is sent. The delivery state and
                    // the current context are left as they were.
                    Activity activity = Backend.Current.Activities.GetSingleActivity(activityDelivery.ActivityId, false, null);
                    if (activity != null) {

                        // The recipient is found in three steps: the delivery's target feed id,
                        // then that feed, then the stream that owns it. The stream is cast to
                        // Account, so a target owned by anything else throws InvalidCastException,
                        // which the catch below traces.
                        Account recipient = (Account)Backend.Current.Feeds.GetStreamByFeed(Backend.Current.Feeds.GetFeed(activityDelivery.To.FeedId, null));
                        // The recipient's admin status is looked up from membership in the
                        // Administrators group and carried into the SecurityContext.
                        bool isSysAdmin = Backend.Current.Accounts.IsInGroup(recipient, Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));
                        // The notification is built under the recipient's own security context and
                        // primary feed filter, so it reflects what that recipient may see.
                        PulseContext.SetCurrentContext(new PulseContext(
                            new SecurityContext(recipient, isSysAdmin),
                            new FeedContext(Backend.Current.Feeds.GetPrimaryAccountFeedFilter(recipient))));

                        // The first matching type test picks the notification type. An activity of
                        // any type not listed throws NotSupportedException, which is traced by the
                        // catch below.
                        NotificationType type;
                        if (activity is ShareArticleActivity) {
                            type = NotificationType.ShareArticle;
                        } else if (activity is QuestionActivity) {
                            type = NotificationType.Question;
                        } else if (activity is ShareLinkActivity) {
                            type = NotificationType.ShareUrl;
                        } else if (activity is ShareFileActivity) {
                            // The notification type depends on how many versions the shared file
                            // has. Exactly one version means a first share (ShareFile). Any other
                            // count, for example 3, is reported as NewVersion.
                            if (Backend.Current.Files.ListFileVersions(((ShareFileActivity)activity).FileId).Count == 1) {
                                type = NotificationType.ShareFile;
                            } else {
                                type = NotificationType.NewVersion;
                            } 
                        } else if (activity is TaskActivity) {
                            type = NotificationType.AssignedTask;
                        } else if (activity is StatusUpdateActivity) {
                            type = NotificationType.StatusUpdate;
                        } else if (activity is ShareImageActivity) {
                            type = NotificationType.Image;
                        } else if (activity is ShareVideoActivity) {
                            type = NotificationType.ShareVideo;
                        } else {
                            throw new NotSupportedException(string.Format("activity is type '{0}', which isn't supported", activity.GetType().Name));
                        }

                        Backend.Current.Notifications.SendActivityNotification(type, recipient, activity, null/*conversation*/, null);

                        // Runs only after SendActivityNotification returns. If the send throws,
                        // the delivery is not marked Delivered.
                        Backend.Current.Activities.SetState(activityDelivery, ActivityDeliveryState.Delivered);

                        // Clears the recipient context that was installed above for this delivery.
                        PulseContext.SetCurrentContext(null);
                    }
                }
                catch (Exception ex) {
                    Diag.Utility.Trace(TraceEventType.Error, (int)PulseBackgroundEventId.NotifyActivityDelivery,
                    task.Id, run.Id,
                    "Error sending activity notification for activitydelivery='{0}'.  Exception details: {1}",
                    activityDeliveryId, ex.ToString());
                }
                Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.NotifyActivityDelivery, task.Id, run.Id, "Finished notifyActivityDelivery()");
            } else {
                throw new NotSupportedException(string.Format("PulseWorker.executeDailyDigest():  activitydeliveryid must be defined"));
            }
        }

        /// <summary>
        /// Sends reminders for all tasks that are due today.
        /// </summary>
        private void executeSendTaskReminders() {
            // DateTime.Today is the local date at midnight, so "due" is judged against the
            // server's local day.
            ActivityListResponse results = Backend.Current.Activities.ListDueTasks(DateTime.Today);
            UserAccount user;
            bool isSysAdmin;
            // Every listed activity is cast to TaskActivity, so the list is expected to hold tasks
            // only. One notification is sent per assignment, so a task with three assignees
            // produces three reminders.
            foreach (Activity task in results.Activities) {
                foreach (ActivityAssignmentSummary recipient in((TaskActivity) task).ActivityAssignments){
                    // The context is built for the account that made the assignment, while the
                    // reminder is addressed to the assignee. The context is replaced on each
                    // iteration and is still set when the loop ends.
                    user = recipient.AssignedByAccount;
                    isSysAdmin = Backend.Current.Accounts.IsInGroup(user, Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));
                    PulseContext.SetCurrentContext(new PulseContext(
                            new SecurityContext(user, isSysAdmin),
                            new FeedContext(Backend.Current.Feeds.GetPrimaryAccountFeedFilter(user))));
                    Backend.Current.Notifications.SendActivityNotification(NotificationType.TaskReminder, recipient.AssignedToAccount, task, null, null);
                }
            }
        }
        
        /// <summary>
        /// Uploads an activity's file versions to a CDN. The configured CDN entries are split into
        /// one enabled document config and one enabled video config, and each file goes to one or
        /// the other based on its content type.
        /// </summary>
        private void executeUploadDataToCdn(Task task, TaskRun run) {
            Diag.Utility.Trace(
                        TraceEventType.Information,
                        (int)PulseBackgroundEventId.UploadDataToCdn,
                        task.Id,
                        run.Id,
                        "Starting executeUploadDataToCdn()");
            // The configs are materialized once with ToList, so the two FirstOrDefault searches
            // scan the same list. For each role, the first config flagged for it and not disabled
            // is chosen.
            var configs = Backend.Current.Settings.GetCdnConfigs().ToList();
            var docConfig = configs.FirstOrDefault(x => x.ForDocument && !x.Disabled);
            var vidConfig = configs.FirstOrDefault(x => x.ForVideo && !x.Disabled);
            // A missing ActivityId ends the task quietly after a trace. Unlike the mail and
            // delivery handlers, this one does not throw.
            if (!task.ExtensionIds.ContainsKey("ActivityId")) {
                Diag.Utility.Trace(
                TraceEventType.Information,
                (int)PulseBackgroundEventId.UploadDataToCdn,
                task.Id,
                run.Id,
                "Finished executeUploadDataToCdn(). ActivityId missing.");
                return;
            }
            var activityId = task.ExtensionIds["ActivityId"];
            var toUpload = Backend.Current.Feeds.ListFileVersionsToUploadToCdn(activityId);
            if (vidConfig != null) {
                // A file counts as video when its lowercased content type contains "video". For
                // example, "Video/MP4" goes to the video config and "application/pdf" goes to the
                // document config. When a role has no enabled config, its files are not uploaded.
                vidConfig.FileVersionRows = toUpload.FindAll(x => x.ContentType.ToLower().Contains("video"));
                vidConfig.UploadFileToCdn();
            }
            if (docConfig != null) {
                docConfig.FileVersionRows = toUpload.FindAll(x => !x.ContentType.ToLower().Contains("video"));
                docConfig.UploadFileToCdn();
            }
            Diag.Utility.Trace(
                        TraceEventType.Information,
                        (int)PulseBackgroundEventId.UploadDataToCdn,
                        task.Id,
                        run.Id,
                        "Finished executeUploadDataToCdn()");

        }

        /// <summary>
        /// Sends the daily digest to a user.
        /// </summary>
        /// <param name="task">The Task object passed by the Worker queue</param>
        /// <param name="run">The TaskRun object passed by the Worker queue</param>
        private void executeDailyDigest(Task task, TaskRun run) {

            // UserId is required. Without it the method throws, outside the try block.
            if (task.ExtensionIds.ContainsKey("UserId")) {
                Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.DailyDigest, task.Id, run.Id, "Starting executeDailyDigest()");
                System.Guid userId = task.ExtensionIds["UserId"];
                // The account is cast to UserAccount, so the id must belong to a user account.
                UserAccount user = (UserAccount)Backend.Current.Accounts.GetAccount(userId, null);
                Settings settings = Backend.Current.Settings.GetSettings();
                try {
                    bool isSysAdmin = Backend.Current.Accounts.IsInGroup(user, Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));
                    PulseContext.SetCurrentContext(new PulseContext(
                        new SecurityContext(user, isSysAdmin),
                        new FeedContext(Backend.Current.Feeds.GetPrimaryAccountFeedFilter(user))));

                    // The digest covers the previous local day: a run at 02:00 on day D passes
                    // midnight of day D-1.
                    var dailyDigest = new DailyDigest(user, DateTime.Now.Date.Subtract(TimeSpan.FromDays(1)));
                    // A digest with no items sends no mail at all.
                    if (dailyDigest.HasItems) {
                        Backend.Current.Mail.SendMailMessage(dailyDigest.Message);
                    }

                    PulseContext.SetCurrentContext(null);
                }
                catch (Exception ex) {
                    // Errors for one user are traced and not rethrown, so a failed digest does not
                    // fail the task run.
                    Diag.Utility.Trace(TraceEventType.Error, (int)PulseBackgroundEventId.DailyDigest,
                    task.Id, run.Id,
                        "Error sending daily digest to user with accountId='{0}'.  Exception details: {1}",
                        user.Id, ex.ToString());
                }
                Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.DailyDigest, task.Id, run.Id, "Finished executeDailyDigest()");
            } else {
                throw new NotSupportedException(string.Format("PulseWorker.executeDailyDigest():  UserId must be defined"));
            }
        }

        /// <summary>
        /// Identifies users with daily digest notifications enabled and schedules a task for those users.
        /// </summary>
        /// <param name="task">The Task object passed by the Worker queue</param>
        /// <param name="run">The TaskRun object passed by the Worker queue</param>
        private void scheduleDailyDigests(Task task, TaskRun run) {

            Backend.Current.Settings.GetSettings();

            // When notification email cannot be sent, the method returns before listing any users,
            // so no digest tasks are created.
            if (!Backend.Current.Mail.CanSendNotificationEmail) {
                Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.ScheduleDailyDigest, task.Id, run.Id, "Skipping DailyDigest because SMTP is not configured.");
                return;
            }

            Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.ScheduleDailyDigest, task.Id, run.Id, "Starting scheduleDailyDigests()");
            var totalCount = 0;
            // Every user is loaded in one call. The out total count is not used further.
            List<UserAccount> users = Backend.Current.Accounts.ListUsers(out totalCount);
            NotificationSetting userNotificationSettings;
            foreach (UserAccount user in users) {
                
                // Disabled accounts get no digest.
                if (!user.Disabled) {

                    // Each user is wrapped in its own try, so an error for one user is traced and
                    // the loop moves on to the next.
                    try {
                        userNotificationSettings = Backend.Current.Accounts.GetNotificationSettingByAccountId(user.Id);
                        // A user with no stored notification setting gets a new in-memory one,
                        // built with all twelve flags false. It is then checked exactly like a
                        // stored setting.
                        if (userNotificationSettings == null) {
                            userNotificationSettings = new NotificationSetting(Guid.NewGuid(), user.Id, false, false, false, false, false, false, false, false, false, false, false, false);
                        }
               
                        // A digest is scheduled only when the user has a non-blank email address
                        // and neither the overall notifications nor the daily digest is disabled.
                        if (!string.IsNullOrWhiteSpace(user.EmailAddress) && !userNotificationSettings.Disabled && !userNotificationSettings.DailyDigestDisabled) {
                            // Each user gets a separate DailyDigest task. When it runs,
                            // ExecuteTask routes it to executeDailyDigest, and the UserId
                            // extension id set below is the input that method requires.
                            Task digest = new Task(
                                Guid.NewGuid(),
                                "send DailyDigest",
                                (int)PulseTaskType.DailyDigest,
                                DateTime.UtcNow,
                                TimeSpan.Zero,
                                true);

                            digest.ExtensionIds["UserId"] = user.Id;
                            Backend.Current.Scheduler.Schedule(digest);
                        }
                    } catch (Exception ex) {

                        Diag.Utility.Trace(
                        TraceEventType.Error,
                        (int)PulseBackgroundEventId.ScheduleDailyDigest,
                        task.Id,
                        run.Id,
                        "Error scheduling daily digest to user with accountId='{0}'.  Exception details: {1}",
                        user.Id,
                        ex.ToString());
                    }
                }
            }
            Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.ScheduleDailyDigest, task.Id, run.Id, "Finished scheduleDailyDigests()");
        }

        /// <summary>
        /// Cleans up task run history (used by task queue).
        /// </summary>
        /// <param name="task">Task to run.</param>
        private void executeCleanupScheduledTaskRuns(Task task, TaskRun run) {
            Settings settings = Backend.Current.Settings.GetSettings();
            // The cutoff is the current UTC time minus the configured maximum age. For example,
            // with a 30-day maximum age, every run older than 30 days before now is deleted.
            var deleteBefore = DateTime.UtcNow - settings.ScheduledTaskRunMaxAge;
            Diag.Utility.Trace(
                TraceEventType.Information,
                (int)PulseBackgroundEventId.CleanupScheduledTaskRuns,
                task.Id,
                run.Id,
                "Starting scheduled task cleanup.  Deleting task runs older than {0}.", deleteBefore);

            Backend.Current.Scheduler.CleanupScheduledTaskRuns(deleteBefore);

            Diag.Utility.Trace(
                TraceEventType.Information,
                (int)PulseBackgroundEventId.CleanupScheduledTaskRuns,
                task.Id,
                run.Id,
                "Finished scheduled task cleanup.");
        }

        /// <summary>
        /// Archive activities (used by task queue).
        /// </summary>
        /// <param name="task">Task to run.</param>
        private void executeArchiveMessages(Task task, TaskRun run) {

            Settings settings = Backend.Current.Settings.GetSettings();

            // The trace reports the configured maximum age itself, not a computed date. The age is
            // passed unchanged to RunArchive.
            Diag.Utility.Trace(
                TraceEventType.Information,
                (int)PulseBackgroundEventId.ArchiveMessages,
                task.Id,
                run.Id, "Starting message archiving.  Deleting messages older than {0}.", settings.MessageArchiveTaskMaxAge);

            Backend.Current.Activities.RunArchive(settings.MessageArchiveTaskMaxAge);

            Diag.Utility.Trace(
                TraceEventType.Information,
                (int)PulseBackgroundEventId.ArchiveMessages,
                task.Id,
                run.Id,
                "Message archiving finished.");
        }

        /// <summary>
        /// Executes incoming mail polling.
        /// </summary>
        /// <param name="task">Task to run.</param>
        private void executeIncomingMailPoll(Task task, TaskRun run) {
            // The poller is created before the settings check. When no incoming mail host is
            // configured, nothing is polled and nothing is traced.
            IncomingMailPoller poller = new IncomingMailPoller();
            var settings = Backend.Current.Settings.GetSettings();
            if (!string.IsNullOrWhiteSpace(settings.IncomingMailHost)) {
                Diag.Utility.Trace(
                    TraceEventType.Information,
                    (int)PulseBackgroundEventId.MailPoll,
                    task.Id,
                    run.Id,
                    "Starting incoming mail poll of server {0}",
                    settings.IncomingMailHost);
                poller.Poll();
                Diag.Utility.Trace(
                    TraceEventType.Information,
                    (int)PulseBackgroundEventId.MailPoll,
                    task.Id,
                    run.Id,
                    "Incoming mail poll complete");
            }
        }

        /// <summary>
        /// Executes account synchronization.
        /// </summary>
        /// <param name="task">Task to run.</param>
        private void executeAccountSyncTask(Task task, TaskRun run) {

            Settings settings = Backend.Current.Settings.GetSettings();
            // With no authentication providers configured, the task does nothing.
            if (settings.AuthenticationProviders != null) {

                 Account worker = Backend.Current.Accounts.GetWorkerAccount();
                 // The caller's context is saved so the finally block can restore it whether or
                 // not synchronization throws.
                 PulseContext original = PulseContext.Current;
                 try {

                     // Synchronization runs as the worker account with both SecurityContext flags
                     // set to true and no feed context.
                     PulseContext.SetCurrentContext(new PulseContext(
                         new SecurityContext(worker, true, true), 
                         null));

                     Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.MembershipSyncTask, task.Id, run.Id, "Starting AccountSyncTask on Worker id={0}", _diagnosticId);
                     // The query is deferred. Providers that do not support account sync are
                     // filtered out, and CreateAccountProvider runs only when SynchronizeWith
                     // enumerates the sequence.
                     Backend.Current.Accounts.SynchronizeWith(
                         from x in settings.AuthenticationProviders where x.SupportsAccountSync
                             select x.CreateAccountProvider()
                     , Backend.Current.Feeds);

                     Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.MembershipSyncTask, task.Id, run.Id, "Finished AccountSyncTask on Worker id={0}", _diagnosticId);
                
                 } finally {
                     PulseContext.SetCurrentContext(original);
                 }
            }
        }

        /// <summary>
        /// Gets updates from a system feed.
        /// </summary>
        /// <param name="task">Task to run.</param>
        private void executeSystemFeedPollTask(Task task, TaskRun run) {

            // A task without FeedFilterId does nothing and raises no error.
            if (task.ExtensionIds.ContainsKey("FeedFilterId")) {
                Guid feedFilterId = task.ExtensionIds["FeedFilterId"];
                FeedSource feedSource = Backend.Current.Feeds.GetFeedSource(feedFilterId);
                // The feed filter is requested with the ManageFeed right, and its FeedId is used
                // to find the parent feed that is checked next.
                IFeedFilter feedFilter = Backend.Current.Feeds.GetFeedFilter(feedFilterId, DatabaseConstants.Rights.ManageFeed);
                
                // Verify that the target is configured correctly.
                IFeed feed = Backend.Current.Feeds.GetParentFeed(feedFilter.FeedId);
                // Polling goes ahead only when the parent feed is a System entity and the source
                // is a PollingFeedSource. Either mismatch throws NotSupportedException.
                if (feed.EntityTypeId == DatabaseConstants.EntityTypes.System) {
                    if (feedSource is PollingFeedSource) {
                        PollingFeedSource pollingSource = (PollingFeedSource)feedSource;                                                
                        Stopwatch timer = new Stopwatch();
                        timer.Start();
                        Account account = (Account)Backend.Current.Feeds.GetStreamByFeed(feed);
                        Diag.Utility.TraceAccountId(TraceEventType.Information, (int)PulseBackgroundEventId.PollingSystemFeeds, account.Id, task.Id, run.Id, "Starting to poll system feed {0} on worker {1}", feedSource.Id, _diagnosticId);
                        
                        // The poll runs as the feed's own account with admin rights, and that
                        // context stays installed for the whole loop below.
                        PulseContext context = new PulseContext(
                            new SecurityContext(account, true), // By polling this feed, the user's content and rights grants are updated which requires SysAdmin
                            new FeedContext(Backend.Current.Feeds.GetPrimaryAccountFeedFilter(account)));

                        PulseContext.SetCurrentContext(context);

                        var service = new StreamService();                        
                        // Null updates are skipped. FeedFormat is compared as an exact,
                        // case-sensitive string: "text" is shared as plain text, while
                        // "application/json" and "jws" go through ProcessJson. Any other format is
                        // silently ignored.
                        foreach (string textData in pollingSource.GetUpdates()) {
                            if (textData != null) {
                                   if (pollingSource.FeedFormat == "text") {
                                     Backend.Current.Activities.ShareText(textData, feedFilter.FeedFilterId, account.Id);
                                } else if (pollingSource.FeedFormat == "application/json") {
                                    // ProcessJson catches and traces its own failures, so one bad
                                    // JSON update does not stop the updates that follow.
                                    ProcessJson(task, run, feedFilter, pollingSource, service, textData);
                                } else if (pollingSource.FeedFormat == "jws") {
                                    string decodedText = null;
                                    // A JWS payload is processed only when tryDecodeJws returns
                                    // true, and then its decoded text is handled like plain JSON.
                                    // Otherwise that update is skipped.
                                    if (tryDecodeJws(task, run, pollingSource, textData, out decodedText)) {
                                        ProcessJson(task, run, feedFilter, pollingSource, service, decodedText);
                                    }
                                }
                            }
                        }

                        // The elapsed milliseconds cover the whole poll, from before the account
                        // lookup to after the last update.
                        timer.Stop();
                        Diag.Utility.TraceAccountId(TraceEventType.Information, (int)PulseBackgroundEventId.PollingSystemFeeds, account.Id, task.Id, run.Id, "Finished polling system feed {0}.  {1}ms elapsed on worker {2}", feedSource.Id, timer.ElapsedMilliseconds,  _diagnosticId);
                    } else {
                        throw new NotSupportedException("PulseWorker.executeSystemFeedPollTask:  parent feed must be an account");
                    }
                } else {
                    throw new NotSupportedException("PulseWorker.executeSystemFeedPollTask:  source must be an PollingFeedSource");
                }
            }
        }

        /// <summary>
        /// Encodes the video attached to an activity and records its processing status. Both
        /// ActivityId and UserId are required, and a missing one ends the task quietly after a
        /// trace.
        /// </summary>
        private void executeEncodeVideo(Task task, TaskRun run) {
            Diag.Utility.Trace(TraceEventType.Information, (int)PulseBackgroundEventId.PollingSystemFeeds, null, null, "Starting executeEncodeVideo()");
            if (!task.ExtensionIds.ContainsKey("ActivityId")) {
                Diag.Utility.Trace(
                TraceEventType.Information,
                (int)PulseBackgroundEventId.PollingSystemFeeds,
                task.Id,
                run.Id,
                "Finished executeEncodeVideo(). ActivityId missing.");
                return;
            };
            if (!task.ExtensionIds.ContainsKey("UserId")) {
                Diag.Utility.Trace(
                TraceEventType.Information,
                (int)PulseBackgroundEventId.PollingSystemFeeds,
                task.Id,
                run.Id,
                "Finished executeEncodeVideo(). UserId missing.");
                return;
            };
            var activityId = task.ExtensionIds["ActivityId"];
            var userId = task.ExtensionIds["UserId"];
            // Value on the nullable result throws InvalidOperationException when the activity has
            // no video. That happens before the status is touched.
            Guid videoId = Backend.Current.Feeds.GetVideoIdByActivityId(activityId).Value;
            // The status is set to InProgress before encoding starts. If encoding fails, the catch
            // sets HasError with the exception message and rethrows, so the task run itself fails.
            Backend.Current.Feeds.UpdateFileProcessingStatus(videoId, null, FileProcessingStatusType.InProgress);
            try {
                var video = new Video(videoId, activityId, userId);
                video.EncodeVideo();
            } catch(Exception ex) {
                Backend.Current.Feeds.UpdateFileProcessingStatus(videoId, null, FileProcessingStatusType.HasError, ex.Message);
                throw;
            }
            Diag.Utility.Trace(
                TraceEventType.Information,
                (int)PulseBackgroundEventId.PollingSystemFeeds,
                task.Id,
                run.Id,
                "Finished executeEncodeVideo()");
        }

        /// <summary>
        /// Handles one JSON update from a polled feed. The message is classified by its "to" field,
        /// which may switch the context to an impersonated sender. For status and comment messages,
        /// it then builds the stream-id and other URI parameters and runs the StreamService call
        /// inside a RestOperationContext. The caller's context is restored in the finally block,
        /// and any exception is traced rather than thrown.
        /// </summary>
        public void ProcessJson(
            Task task,
            TaskRun run,
            IFeedFilter feed,
            PollingFeedSource pollingFeedSource,
            StreamService service,
            string textData) {
                PulseContext original = PulseContext.Current;
                IFeed parentFeed = Backend.Current.Feeds.GetParentFeed(feed.FeedId);                            
                try {
                    // The type depends only on the suffix of "to": "/comments" means Comment,
                    // "/privacy" means Privacy, and anything else, including a missing "to", means
                    // Status.
                    var eventType = getJsonMessageType(textData);
                    if (eventType == FeedSourceMessageType.Status || eventType ==FeedSourceMessageType.Comment) {
                        // Reads the envelope fields from the top level of the JSON. The request
                        // body under "data" is deserialized separately below, once the message
                        // type is known.
                        var eventData =
                            JsonConvert.DeserializeAnonymousType(textData,
                            new {
                                to = string.Empty,
                                externalKey = string.Empty,
                                type = string.Empty,
                                url = string.Empty,
                                title = string.Empty,
                                postAs = string.Empty,
                                postAsType = string.Empty,
                                description = string.Empty

                            });

                        // A postAs value switches the context to that account only if the feed
                        // source allows impersonation. Otherwise an InvalidOperationException is
                        // thrown and then traced by the catch below.
                        if (!string.IsNullOrEmpty(eventData.postAs)) {
                            if (pollingFeedSource.AllowImpersonation) {
                                setContextByAccountKey(eventData.postAs, eventData.postAsType);
                            } else {
                                throw new System.InvalidOperationException("Impersonation is not allowed for this feed");
                            }
                        }

                        var uriParams = new NameValueCollection();
                        Action taskAction = null;
                        // This default targets the polled feed itself. It is kept only when a
                        // status has no "to" and no page can be found or created.
                        string streamId = "feed." + feed.FeedId;                   
                        if (eventType == FeedSourceMessageType.Status) {
                            // For a status with no "to", the target page is looked up by external
                            // key and then by URL. If neither finds one and both a URL and a title
                            // are given, a page is created under the parent feed.
                            if (String.IsNullOrEmpty(eventData.to)) {
                                Page page = getPage(eventData.externalKey, eventData.url);
                                if (page == null && !string.IsNullOrEmpty(eventData.url) && !string.IsNullOrEmpty(eventData.title)) {
                                    page = Backend.Current.Feeds.CreatePageForUrl(
                                        parentFeed.FeedId, eventData.url, eventData.title, eventData.description, eventData.externalKey, Backend.Current.Feeds.GetEntityTypeByCode(eventData.type));
                                }
                                // With no page, the status falls back to the default stream id and
                                // passes the feed filter id as feed-id.
                                if (page == null) {
                                    uriParams.Add("feed-id", feed.FeedFilterId.ToString());
                                } else {
                                    streamId = page.Id.ToString();
                                }
                            } else {
                                // With a "to" URL, the status goes to the account or page that URL
                                // resolves to. No match throws NotFoundPulseException, and any
                                // other stream type throws NotSupportedException.
                                IHasFeed stream = Backend.Current.Feeds.GetStreamByUrl(new Uri(eventData.to));
                                if (stream == null) {
                                    throw new NotFoundPulseException("Stream could not be found.");
                                } else if (stream is Account) {
                                    streamId = ((Account)stream).Id.ToString();
                                } else if (stream is Page) {
                                    streamId = ((Page)stream).Id.ToString();
                                } else {
                                    throw new NotSupportedException("Can only create status on an account or group.");
                                }
                            }

                            // The "data" object is deserialized into a StatusUpdateRequest. The
                            // post is wrapped in a lambda so that it runs later, inside the
                            // RestOperationContext built below.
                            var request = JsonConvert.DeserializeAnonymousType(textData, new { data = new StatusUpdateRequest() });
                            taskAction = () => { service.PostStatus(request.data); };
                        } else if (eventType == FeedSourceMessageType.Comment) {
                            // The parent activity's URL is "to" with its trailing "/comments"
                            // removed, so ".../abc/comments" becomes ".../abc".
                            Activity activity = Backend.Current.Activities.GetActivityByUrl(new Uri(Regex.Replace(eventData.to, @"/comments$", string.Empty)));
                            if (activity != null) {
                                // A comment is posted to the feed the parent activity was sent to,
                                // and the parent is identified by the activity-id parameter.
                                streamId = activity.To.FeedId.ToString();
                                uriParams.Add("activity-id", activity.Id.ToString()); 
                                var request = JsonConvert.DeserializeAnonymousType(textData, new { data = new CommentRequest() });
                                taskAction = () => { service.PostComment(request.data); };
                            } else {
                                throw new NotFoundPulseException("Parent activity for comment not found.");
                            }
                        }

                        // stream-id is added for every status and comment message, after the
                        // branches above have settled its value.
                        uriParams.Add("stream-id", streamId);

                        // Runs the prepared StreamService call with the configured site URL as its
                        // base and the collected parameters.
                        RestOperationContext.WithContext(
                            new RestOperationContext(new Uri(PulseConfiguration.Current.GetSettings().SiteUrl), uriParams, null, null), taskAction);
                    } else if (eventType == FeedSourceMessageType.Privacy) {
                        // Privacy messages use their own handler. They still benefit from this
                        // method's error tracing and context restore.
                        processPrivacyJson(service, textData);
                    }
                } catch (Exception ex) {
                    // The trace includes the raw update text, and the exception is not rethrown,
                    // so the poll loop moves on to the next update.
                    Diag.Utility.Trace(TraceEventType.Error, (int)PulseBackgroundEventId.PollingSystemFeeds, task.Id, run.Id, "Failed to process update on system feed {0} at {1}. {2}. {3}", pollingFeedSource.Id, DateTime.Now, ex.ToString(), textData);
                }  finally {
                    PulseContext.SetCurrentContext(original);
                }

        }

        /// <summary>
        /// Applies a privacy update to a page. The target is found from "to" with "/privacy"
        /// replaced by "/activities", or else by external key or URL. A new page is created when
        /// the message carries enough data.
        /// </summary>
        private void processPrivacyJson(StreamService service, string textData) {
            var data = JsonConvert.DeserializeAnonymousType(textData, new { to = string.Empty, externalKey = string.Empty, type = string.Empty, url = string.Empty, title = string.Empty, data = new UpdatePrivacyRequest(), description = string.Empty });
            IHasFeed stream = Backend.Current.Feeds.GetStreamByUrl(new Uri(Regex.Replace(data.to, @"/privacy$", "/activities")));
            Page page;
            // A page created here is placed under the feed filter that the current context's
            // account holds with the ManageFeed right. That is the impersonated account when
            // postAs was given, and otherwise the polled feed's account.
            if (stream == null) {
                page = getPage(data.externalKey, data.url);
                if (page == null && !string.IsNullOrEmpty(data.url) && !string.IsNullOrEmpty(data.title)) {
                    page = Backend.Current.Feeds.CreatePageForUrl(
                         Backend.Current.Feeds.GetFeedFilterByStream(PulseContext.Current.SecurityContext.Account, DatabaseConstants.Rights.ManageFeed).FeedId,
                        data.url, data.title, data.description, data.externalKey, Backend.Current.Feeds.GetEntityTypeByCode(data.type));
                } else if (page == null) {
                    throw new NotFoundPulseException("Target group of privacy update could not be found and insufficient data was provided to create group.");
                }
            } else if (stream is Page) {
                page = (Page)stream;
            } else {
                throw new NotSupportedException("Can only update privacy on a group.");
            }

            Action taskAction = () => { service.UpdateStreamPrivacy(data.data); };
            // The UpdatePrivacyRequest is applied to the page through the stream-id parameter,
            // under the same site URL base that ProcessJson uses.
            var uriParams = new NameValueCollection() { { "stream-id", page.Id.ToString() } };
            RestOperationContext.WithContext(
                new RestOperationContext(new Uri(PulseConfiguration.Current.GetSettings().SiteUrl), uriParams, null, null), taskAction);
        }

        /// <summary>
        /// The key type is parsed case-insensitively, so "email" selects Email. A null, empty or
        /// unrecognized type falls back to Username.
        /// </summary>
        private void setContextByAccountKey(string accountKey, string accountKeyType) {
            AuthorizationTicketType accountType;
            if (!Enum.TryParse<AuthorizationTicketType>(accountKeyType, true, out accountType)) {
                accountType = AuthorizationTicketType.Username;
            }
            setContextByAccountKey(accountKey, accountType);
        }

        /// <summary>
        /// Username and ProviderId are looked up as linked accounts under any authentication
        /// provider, and Email is looked up by address. Any other key type finds no one and throws.
        /// </summary>
        private void setContextByAccountKey(string accountKey, AuthorizationTicketType accountKeyType) {
            Account impersonatedUser = null;
            if (accountKeyType == AuthorizationTicketType.Username) {
                impersonatedUser = Backend.Current.Accounts.GetLinkedAccount("AccountProvider/Name", accountKey, DatabaseConstants.AuthenticationProviders.Any);
            } else if (accountKeyType == AuthorizationTicketType.ProviderId) {
                impersonatedUser = Backend.Current.Accounts.GetLinkedAccount("AccountProvider/Id", accountKey, DatabaseConstants.AuthenticationProviders.Any);
            } else if (accountKeyType == AuthorizationTicketType.Email) {                
                impersonatedUser = Backend.Current.Accounts.GetAccountByEmail(accountKey);
            }

            if (impersonatedUser != null) {
                IFeedFilter feedFilter = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(impersonatedUser);
                bool isSysAdmin = Backend.Current.Accounts.IsInGroup(impersonatedUser, Backend.Current.Accounts.GetGroup(DatabaseConstants.GroupIds.Administrators));
                // Unlike the other contexts in this worker, this one also carries whether the
                // impersonated account can view public content.
                bool canViewPublicContent = Backend.Current.Accounts.CanViewPublicContent(impersonatedUser.Id);
                PulseContext context = new PulseContext(
                    new SecurityContext(impersonatedUser, isSysAdmin, canViewPublicContent),
                    new FeedContext(feedFilter));

                // This replaces the current context without restoring it. ProcessJson, the caller,
                // restores the original context in its finally block.
                PulseContext.SetCurrentContext(context);
            } else {
                throw new InvalidOperationException("Invalid user: " + accountKey);
            }
        }

        /// <summary>
        /// The external key is tried first and the URL only if that finds nothing. Empty values are
        /// skipped, so when both are empty the result is null.
        /// </summary>
        private Page getPage(string externalKey, string url) {
            Page page = null;
            if (!string.IsNullOrEmpty(externalKey)) {
                page = Backend.Current.Feeds.GetPageByExternalKey(externalKey);
            }
            if (page == null && !string.IsNullOrEmpty(url)) {
                page = Backend.Current.Feeds.GetPageByUrl(url);
            }
            return page;
        }

        /// <summary>
        /// Reads only "to". The suffix test ignores case, so ".../Comments" is treated as a
        /// comment. An empty or missing "to" stays Status.
        /// </summary>
        private FeedSourceMessageType getJsonMessageType(string json) {
            var messageType = FeedSourceMessageType.Status;
            var data = JsonConvert.DeserializeAnonymousType(json, new { to = string.Empty });
            if (!string.IsNullOrEmpty(data.to)) {
                if (data.to.EndsWith("/comments", System.StringComparison.InvariantCultureIgnoreCase)) {
                    messageType = FeedSourceMessageType.Comment;
                } else if (data.to.EndsWith("/privacy", System.StringComparison.InvariantCultureIgnoreCase)) {
                    messageType = FeedSourceMessageType.Privacy;
                }
            }
            return messageType;

        }

        /// <summary>
        /// Message kinds used only by ProcessJson and getJsonMessageType, with Status as the
        /// default.
        /// </summary>
        private enum FeedSourceMessageType {
            Status,
            Comment,
            Privacy
        }
    }
}
