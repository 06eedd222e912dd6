/*
 * Maps rows of the Activities table to one class per Kind and runs the data steps around them:
 * reading activities, sharing a status update, archiving old rows, listing the tasks due on a day
 * with their assignments, and delivering pending activities. Delivery fans each undelivered
 * activity out to one ActivityDeliveries row per account feed that follows it, and schedules a
 * notify task that carries that row's id; GetActivityDelivery and SetState later read and update
 * those rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Dapper;
using Neudesic.Scheduling.Data;

namespace Pulse.Data {
    /// <summary>A row of Activities; its Kind names the class, e.g. "Task" for TaskActivity.</summary>
    public class Activity {
        public Guid Id { get; set; }
        public Guid FeedId { get; set; }
        public Guid AuthorId { get; set; }
        public string Text { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Builds a new Feed that carries only FeedId, so EntityTypeId stays 0.
        /// </summary>
        public Feed To { get { return new Feed { FeedId = FeedId }; } }
    }

    public class StatusUpdateActivity : Activity { }

    public class ShareArticleActivity : Activity { }

    public class QuestionActivity : Activity { }

    public class ShareLinkActivity : Activity { }

    public class ShareImageActivity : Activity { }

    public class ShareVideoActivity : Activity { }

    public class ShareFileActivity : Activity {
        public Guid FileId { get; set; }
    }

    public class TaskActivity : Activity {
        /// <summary>
        /// Query maps only the row's columns; ListDueTasks fills this list afterwards.
        /// </summary>
        public List<ActivityAssignmentSummary> ActivityAssignments { get; set; }
    }

    public class ActivityAssignmentSummary {
        public UserAccount AssignedByAccount { get; set; }
        public UserAccount AssignedToAccount { get; set; }
    }

    public class ActivityListResponse {
        public List<Activity> Activities { get; set; }
    }

    public class ActivityDelivery {
        public Guid Id { get; set; }
        public Guid ActivityId { get; set; }
        public Guid FeedId { get; set; }
        public Feed To { get { return new Feed { FeedId = FeedId }; } }
    }

    public class ActivityData {
        /// <summary>Delivers each pending activity to the feeds of the accounts that follow its feed, each with a queued notification.</summary>
        public void DeliverPendingActivities() {
            // Query opens and closes its own connection and returns a list, so every pending
            // activity is read before any delivery connection opens. An activity whose feed has no
            // followers gets no deliveries but is still marked delivered.
            foreach (var activity in Query("where Delivered = 0", null))
                using (var db = Db.Open()) {
                    foreach (var feedId in db.Query<Guid>("select a.FeedId from Follows f join Accounts a on a.Id = f.AccountId where f.FeedId = @FeedId", new { activity.FeedId })) {
                        var delivery = new { Id = Guid.NewGuid(), ActivityId = activity.Id, FeedId = feedId };
                        db.Execute("insert into ActivityDeliveries (Id, ActivityId, FeedId, State) values (@Id, @ActivityId, @FeedId, 0)", delivery);
                        // Scheduled as due now with TimeSpan.Zero; the ExtensionIds entry set
                        // below carries the new delivery row's id.
                        var notify = new Task(Guid.NewGuid(), "notify ActivityDelivery", (int)PulseTaskType.NotifyActivityDelivery, DateTime.UtcNow, TimeSpan.Zero, true);
                        notify.ExtensionIds["ActivityDeliveryId"] = delivery.Id;
                        Backend.Current.Scheduler.Schedule(notify);
                    }
                    // Set only after the loop, so a failure part-way leaves the activity pending,
                    // and a later run inserts deliveries again for the feeds already done.
                    db.Execute("update Activities set Delivered = 1 where Id = @Id", new { activity.Id });
                }
        }

        public ActivityDelivery GetActivityDelivery(Guid id) {
            using (var db = Db.Open()) return db.QuerySingle<ActivityDelivery>("select * from ActivityDeliveries where Id = @id", new { id });
        }

        public void SetState(ActivityDelivery delivery, ActivityDeliveryState state) {
            using (var db = Db.Open()) db.Execute("update ActivityDeliveries set State = @state where Id = @Id", new { delivery.Id, state });
        }

        public Activity GetSingleActivity(Guid id, bool includeComments, SecurityContext context) { return Query("where Id = @id", new { id }).SingleOrDefault(); }

        /// <summary>The activity whose id is the last Guid in the address, e.g. {SiteUrl}/activities/{id}.</summary>
        public Activity GetActivityByUrl(Uri url) { return Query("where Id = @id", new { id = Db.IdIn(url) }).SingleOrDefault(); }

        public ActivityListResponse ListDueTasks(DateTime day) {
            // date() compares only the calendar day, so a DueDate at any time on that day matches.
            // Kind = 'Task' makes every row a TaskActivity, which the cast in the loop relies on.
            var tasks = Query("where Kind = 'Task' and date(DueDate) = date(@day)", new { day });
            using (var db = Db.Open())
                foreach (TaskActivity task in tasks)
                    task.ActivityAssignments = db.Query<UserAccount, UserAccount, ActivityAssignmentSummary>(
                        "select b.*, t.* from ActivityAssignments a join Accounts b on b.Id = a.AssignedById join Accounts t on t.Id = a.AssignedToId where a.ActivityId = @Id",
                        (by, to) => new ActivityAssignmentSummary { AssignedByAccount = by, AssignedToAccount = to }, new { task.Id }).ToList();
            return new ActivityListResponse { Activities = tasks };
        }

        public void ShareText(string text, Guid feedFilterId, Guid accountId) {
            // The insert takes FeedId from FeedFilters, so an unknown feedFilterId inserts no row
            // and raises no error.
            using (var db = Db.Open())
                db.Execute("insert into Activities (Id, Kind, FeedId, AuthorId, Text, Created) select @id, 'StatusUpdate', FeedId, @accountId, @text, @now from FeedFilters where FeedFilterId = @feedFilterId",
                    new { id = Guid.NewGuid(), accountId, text, now = DateTime.UtcNow, feedFilterId });
        }

        public void RunArchive(TimeSpan maxAge) {
            // For example, a maxAge of 30 days deletes every activity created more than 30 days
            // before the current UTC time.
            using (var db = Db.Open()) db.Execute("delete from Activities where Created < @before", new { before = DateTime.UtcNow - maxAge });
        }

        internal static List<Activity> Query(string where, object args) {
            var activities = new List<Activity>();
            using (var db = Db.Open())
            using (var reader = (DbDataReader)db.ExecuteReader("select * from Activities " + where, args))
                while (reader.Read())
                    activities.Add(reader.GetRowParser<Activity>(Type.GetType("Pulse.Data." + reader["Kind"] + "Activity"))(reader));
            return activities;
        }
    }
}
