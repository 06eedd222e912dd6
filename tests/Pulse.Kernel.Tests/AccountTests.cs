/*
 * Runs the membership sync and incoming mail tasks through TestDb against a fresh database, then
 * checks the account, activity and deletion results they leave behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dapper;
using Pulse.Data;
using Xunit;

namespace Pulse.Kernel.Tests {
    public class AccountTests {
        [Fact]
        public void SyncCreatesChangesAndDisablesTheProvidersAccounts() {
            using var db = TestDb.Fresh();
            var file = Path.GetTempFileName();
            db.Execute("insert into AuthenticationProviders values (@id, 1, @file), (@other, 0, 'no such file')", new { id = Guid.NewGuid(), other = Guid.NewGuid(), file });
            // The lines carry spaces after commas, which FileAccountProvider trims. The first run
            // creates ann and bob. The second changes ann's address, creates cy and disables bob,
            // who is no longer listed.
            File.WriteAllText(file, "u1, ann, ann@example.com\nu2, bob, bob@example.com\n");
            TestDb.Run(PulseTaskType.MembershipSyncTask);
            File.WriteAllText(file, "u1, ann, ann@example.org\nu3, cy, cy@example.com\n");
            TestDb.Run(PulseTaskType.MembershipSyncTask);

            // Joining FeedFilters yields one row per filter, so getting exactly three rows also
            // shows that each account's feed has a single filter.
            var accounts = db.Query("select a.Name, a.EmailAddress, a.Disabled, f.EntityTypeId, l.Value from Accounts a join Feeds f on f.FeedId = a.FeedId "
                + "join FeedFilters using (FeedId) join LinkedAccounts l on l.AccountId = a.Id and l.Key = 'AccountProvider/Id' order by a.Name")
                .Select(x => $"{x.Name} {x.EmailAddress} {x.Disabled} {x.EntityTypeId} {x.Value}");
            Assert.Equal(new[] { "ann ann@example.org 0 1 u1", "bob bob@example.com 1 1 u2", "cy cy@example.com 0 1 u3" }, accounts);
            // With the Any provider, the lookup finds the name link of whichever provider made it.
            Assert.Equal("cy", Backend.Current.Accounts.GetLinkedAccount("AccountProvider/Name", "cy", DatabaseConstants.AuthenticationProviders.Any).Name);
            // Listing only bob re-enables him, while ann and cy are disabled.
            File.WriteAllText(file, "u2, bob, bob@example.com\n");
            TestDb.Run(PulseTaskType.MembershipSyncTask);
            Assert.Equal(0, db.QuerySingle<int>("select Disabled from Accounts where Name = 'bob'"));
        }

        [Fact]
        public void MailFromAnAccountIsSharedOnItsFeedAndEveryMailIsDeleted() {
            using var db = TestDb.Fresh();
            var ann = TestDb.AddUser("ann@example.com");
            var mails = new[] { "From: ann@example.com\r\nSubject: hi\r\n\r\nposted by mail\r\n", "From: eve@example.net\r\nSubject: spam\r\n\r\nbuy now\r\n",
                "From: ann@example.com\r\nContent-Type: text/html\r\n\r\n<p>and in <b>HTML</b></p>\r\n" };
            var deleted = new List<string>();
            // The fake server answers POP3 commands. STAT reports three messages, and RETR n
            // returns mails[n - 1], because POP3 numbers messages from 1 while the client counts
            // from 0. Every DELE number is recorded.
            using var pop3 = new LineServer("+OK ready", line => {
                var word = line.Split(' ');
                switch (word[0]) {
                    case "CAPA": return "+OK\r\nUSER\r\n.";
                    case "UIDL": return "-ERR";
                    case "STAT": return "+OK 3 100";
                    case "RETR": return "+OK\r\n" + mails[int.Parse(word[1]) - 1] + ".";
                    case "DELE": deleted.Add(word[1]); return "+OK";
                    default: return "+OK";
                }
            });
            // The server object itself is the parameter, so @Port binds to its port.
            db.Execute("update Settings set IncomingMailHost = 'localhost', IncomingMailPort = @Port, IncomingMailUser = 'pulse', IncomingMailPassword = 'secret'", pop3);

            TestDb.Run(PulseTaskType.IncomingMailPollTask);

            // Ann's plain mail and her HTML mail with its tags stripped are shared, sorted by
            // text. Eve has no account, so nothing of hers is posted, yet all three mails are
            // deleted.
            Assert.Equal(new[] { "and in HTML", "posted by mail" }, db.Query<string>("select Text from Activities where FeedId = @FeedId and AuthorId = @Id order by Text", new { ann.FeedId, ann.Id }));
            Assert.Equal(new[] { "1", "2", "3" }, deleted);
        }
    }
}
