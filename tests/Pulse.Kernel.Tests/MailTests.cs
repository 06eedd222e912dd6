/*
 * Exercises the kernel's mail tasks against an SmtpSink, so each sent message can be inspected as
 * raw text. Each test builds a fresh database, inserts just the rows a task reads, and runs the
 * task under test through TestDb.Run, or a whole kernel for direct messages. It then checks the
 * single captured mail and the rows the task was expected to update. Assert.Single on the sink's
 * mails is what proves that the other candidates in each setup were skipped.
 */
using System;
using System.Collections.Generic;
using Dapper;
using Pulse.Data;
using Xunit;

namespace Pulse.Kernel.Tests {
    public class MailTests {
        [Fact]
        public void KernelMailsUndeliveredDirectMessagesToTheOtherMembers() {
            using var db = TestDb.Fresh();
            using var smtp = new SmtpSink();
            var sender = TestDb.AddUser("ann@example.com");
            var member = TestDb.AddUser("bob@example.com");
            var ids = new { conversation = Guid.NewGuid(), message = Guid.NewGuid(), sender = sender.Id, member = member.Id, unmailable = Guid.Empty };
            // Three members share the conversation: the sender, an account named news that has no
            // email address, and bob; only bob should be mailed.
            db.Execute("insert into Accounts (Id, Name) values (@unmailable, 'news'); insert into Conversations values (@conversation); "
                + "insert into ConversationMembers values (@conversation, @sender), (@conversation, @unmailable), (@conversation, @member); "
                + "insert into DirectMessages values (@message, @conversation, @sender, 'lunch at noon?')", ids);

            var kernel = new PulseKernel();
            kernel.Start();
            // The kernel is polled for up to 90 seconds, longer than the default, until any
            // delivery row is written.
            TestDb.WaitFor(() => db.ExecuteScalar<int>("select count(*) from DirectMessageDeliveries") > 0, 90);
            kernel.Stop();

            Assert.Equal(member.Id, db.QuerySingle<Guid>("select AccountId from DirectMessageDeliveries where MessageId = @message and Channel = 'Email'", ids));
            // A single mail shows that neither the sender nor the address-less account was mailed.
            var mail = Assert.Single(smtp.Mails);
            Assert.Contains("To: bob@example.com", mail);
            Assert.Contains("lunch at noon?", mail);
            Assert.Contains("/conversations/" + ids.conversation, mail);
        }

        [Fact]
        public void QueuedMailMessageIsSentAndMarkedSent() {
            using var db = TestDb.Fresh();
            using var smtp = new SmtpSink();
            var id = Guid.NewGuid();
            db.Execute("insert into MailMessages (Id, ToAddress, Subject, Body) values (@id, 'ann@example.com', 'Links', 'http://example.com/a')", new { id });
            TestDb.Run(PulseTaskType.EmailLinksTask, new Dictionary<string, Guid> { ["MailMessageId"] = id });
            Assert.Contains("Subject: Links", Assert.Single(smtp.Mails));
            // QuerySingle without a filter also checks that the table still holds only this one
            // message.
            Assert.NotNull(db.QuerySingle<string>("select Sent from MailMessages"));
        }

        [Fact]
        public void DailyDigestListsFollowedActivitiesAndIsNotSentWithoutThem() {
            using var db = TestDb.Fresh();
            using var smtp = new SmtpSink();
            var author = TestDb.AddUser("ann@example.com");
            var reader = TestDb.AddUser("bob@example.com");
            var idle = TestDb.AddUser("cy@example.com");
            // Only reader follows the author's feed; idle follows nothing and must get no digest.
            db.Execute("insert into Follows values (@Id, @FeedId)", new { reader.Id, author.FeedId });
            Backend.Current.Activities.ShareText("quarterly numbers are out", Backend.Current.Feeds.GetPrimaryAccountFeedFilter(author).FeedFilterId, author.Id);

            // idle runs first, so the single captured mail below belongs to reader and shows that
            // an empty digest is not sent.
            TestDb.Run(PulseTaskType.DailyDigest, new Dictionary<string, Guid> { ["UserId"] = idle.Id });
            TestDb.Run(PulseTaskType.DailyDigest, new Dictionary<string, Guid> { ["UserId"] = reader.Id });

            var mail = Assert.Single(smtp.Mails);
            Assert.Contains("To: bob@example.com", mail);
            Assert.Contains("quarterly numbers are out", mail);
            // Each listed activity links to its own page under the localhost:8080 base.
            Assert.Contains("http://localhost:8080/activities/" + db.QuerySingle<Guid>("select Id from Activities"), mail);
        }

        [Fact]
        public void ActivityDeliveryIsNotifiedToTheRecipientAndMarkedDelivered() {
            using var db = TestDb.Fresh();
            using var smtp = new SmtpSink();
            var author = TestDb.AddUser("ann@example.com");
            var follower = TestDb.AddUser("bob@example.com");
            var ids = new { activity = Guid.NewGuid(), delivery = Guid.NewGuid(), author.FeedId, follower = follower.FeedId };
            // The delivery row points at the follower's feed with state 0; the task must find bob
            // through that feed and set the state to Delivered.
            db.Execute("insert into Activities (Id, Kind, FeedId, Text) values (@activity, 'Question', @FeedId, 'who has the key?'); "
                + "insert into ActivityDeliveries values (@delivery, @activity, @follower, 0)", ids);

            TestDb.Run(PulseTaskType.NotifyActivityDelivery, new Dictionary<string, Guid> { ["ActivityDeliveryId"] = ids.delivery });

            var mail = Assert.Single(smtp.Mails);
            Assert.Contains("To: bob@example.com", mail);
            Assert.Contains("Subject: Pulse: Question", mail);
            Assert.Equal(ActivityDeliveryState.Delivered, db.QuerySingle<ActivityDeliveryState>("select State from ActivityDeliveries"));
        }

        [Fact]
        public void TaskRemindersGoToAssigneesOfTasksDueTodayUnlessTheyTurnedThemOff() {
            using var db = TestDb.Fresh();
            using var smtp = new SmtpSink();
            var boss = TestDb.AddUser("ann@example.com");
            var worker = TestDb.AddUser("bob@example.com");
            var busy = TestDb.AddUser("cy@example.com");
            var ids = new { today = Guid.NewGuid(), tomorrow = Guid.NewGuid(), boss = boss.Id, worker = worker.Id, busy = busy.Id, day = DateTime.Today };
            // Today's task is paired with worker and busy, tomorrow's (one day on, via SQLite
            // date) only with worker, and busy's settings list TaskReminder among the disabled
            // types.
            db.Execute("insert into Activities (Id, Kind, Text, DueDate) values (@today, 'Task', 'file the report', @day), (@tomorrow, 'Task', 'later', date(@day, '+1 day')); "
                + "insert into ActivityAssignments values (@today, @boss, @worker), (@today, @boss, @busy), (@tomorrow, @boss, @worker); "
                + "insert into NotificationSettings (Id, AccountId, DisabledTypes) values (@today, @busy, 'ShareFile,TaskReminder')", ids);

            TestDb.Run(PulseTaskType.SendTaskReminders);

            // One mail means tomorrow's task and busy's assignment were both left out.
            var mail = Assert.Single(smtp.Mails);
            Assert.Contains("To: bob@example.com", mail);
            Assert.Contains("Subject: Pulse: TaskReminder", mail);
            Assert.Contains("file the report", mail);
        }
    }
}
