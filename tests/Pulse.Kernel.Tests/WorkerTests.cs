/*
 * Runs single worker tasks through TestDb.Run against seeded rows and checks what each one leaves
 * in the database. The tests cover archiving and cleanup by age, daily digest scheduling, activity
 * delivery and log trimming. None of them uses the SMTP sink or the kernel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Neudesic.Scheduling.Data;
using Pulse.Data;
using Xunit;

namespace Pulse.Kernel.Tests {
    public class WorkerTests {
        [Fact]
        public void ArchiveRemovesActivitiesOlderThanTheMaxAge() {
            using var db = TestDb.Fresh();
            // One activity is 366 days old and one is new; afterwards QuerySingle requires exactly
            // one left, dated today.
            db.Execute("insert into Activities (Id, Kind, Created) values (@old, 'StatusUpdate', @oldDate), (@recent, 'StatusUpdate', @now)",
                new { old = Guid.NewGuid(), oldDate = DateTime.UtcNow.AddDays(-366), recent = Guid.NewGuid(), now = DateTime.UtcNow });
            TestDb.Run(PulseTaskType.ArchiveMessageTask);
            Assert.Equal(DateTime.UtcNow.Date, db.QuerySingle<DateTime>("select Created from Activities").Date);
        }

        [Fact]
        public void CleanupDeletesTaskRunsOlderThanTheMaxAge() {
            using var db = TestDb.Fresh();
            // 31 days back is past the cleanup age the test expects, while the current run stays.
            db.Execute("insert into TaskRuns (Id, Started) values ('old', @old), ('recent', @now)", new { old = DateTime.UtcNow.AddDays(-31), now = DateTime.UtcNow });
            TestDb.Run(PulseTaskType.CleanupScheduledTaskRunsTask);
            Assert.Equal("recent", db.QuerySingle<string>("select Id from TaskRuns"));
        }

        [Fact]
        public void DailyDigestsAreScheduledOnlyWithSmtpForEnabledUsersWithAnAddressWhoWantThem() {
            using var db = TestDb.Fresh();
            var wanting = TestDb.AddUser("ann@example.com");
            var notWanting = TestDb.AddUser("bob@example.com");
            var disabled = TestDb.AddUser("cy@example.com");
            // A fourth user with no email address, who must not get a digest either.
            TestDb.AddUser(null);
            db.Execute("insert into NotificationSettings (Id, AccountId, Disabled, DailyDigestDisabled) values (@Id, @AccountId, 0, 1)", new { Id = Guid.NewGuid(), AccountId = notWanting.Id });
            db.Execute("update Accounts set Disabled = 1 where Id = @Id", disabled);
            string digests() => string.Join(",", db.Query<string>("select ExtensionIds from Tasks where TaskType = @DailyDigest", new { PulseTaskType.DailyDigest }));

            // Before any SMTP host is set, the task schedules no digests at all.
            TestDb.Run(PulseTaskType.ScheduleDailyDigests);
            Assert.Equal("", digests());

            db.Execute("update Settings set SmtpHost = 'localhost'");
            TestDb.Run(PulseTaskType.ScheduleDailyDigests);
            // Of the four users, only wanting (enabled, with an address and not opted out) gets a
            // DailyDigest task, whose ExtensionIds hold its user id as JSON.
            Assert.Equal("{\"UserId\":\"" + wanting.Id + "\"}", digests());
        }

        [Fact]
        public void PendingActivitiesAreDeliveredToTheFollowersFeedsWithANotificationTask() {
            using var db = TestDb.Fresh();
            var author = TestDb.AddUser("ann@example.com");
            var follower = TestDb.AddUser("bob@example.com");
            db.Execute("insert into Follows values (@follower, @feed)", new { follower = follower.Id, feed = author.FeedId });
            Backend.Current.Activities.ShareText("hello", Backend.Current.Feeds.GetPrimaryAccountFeedFilter(author).FeedFilterId, author.Id);

            TestDb.Run(PulseTaskType.DeliverPending);

            // QuerySingle requires exactly one delivery, to the follower's feed.
            var delivery = db.QuerySingle<ActivityDelivery>("select * from ActivityDeliveries");
            Assert.Equal(follower.FeedId, delivery.FeedId);
            // Delivery also marks the activity delivered and queues a NotifyActivityDelivery task
            // for the new row, the task MailTests runs on its own.
            Assert.Equal(1, db.ExecuteScalar<int>("select Delivered from Activities where Id = @ActivityId", delivery));
            var notify = db.QuerySingle<Task>("select * from Tasks where TaskType = @NotifyActivityDelivery", new { PulseTaskType.NotifyActivityDelivery });
            Assert.Equal(delivery.Id, notify.ExtensionIds["ActivityDeliveryId"]);
            Assert.True(notify.Queued);
        }

        [Fact]
        public void CleanLogKeepsTheNewestEntriesUpToTheThreshold() {
            using var db = TestDb.Fresh();
            db.Execute("update Settings set LogMaxEntries = 2; insert into LogEntries (Message) values ('a'), ('b'), ('c')");
            TestDb.Run(PulseTaskType.CleanLog);
            // With a limit of 2 and entries a, b and c, only the oldest by Id, a, is removed.
            Assert.Equal(new[] { "b", "c" }, db.Query<string>("select Message from LogEntries order by Id"));
        }
    }
}
