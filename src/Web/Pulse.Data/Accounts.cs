/*
 * Reads accounts, groups and notification settings with Dapper, and keeps each account provider's
 * accounts in step with the provider's list. Every method opens its own connection. Most account
 * lookups go through Query, which appends a where clause to a select over Accounts and maps each
 * row to UserAccount, so callers asking for an Account get that subtype. SynchronizeWith is the
 * only writer here. It matches listed accounts to stored ones through LinkedAccounts rows keyed
 * 'AccountProvider/Id', and asks FeedData for a feed for each new account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Neudesic.Identity.Synchronization;

namespace Pulse.Data {
    public class Account : IHasFeed {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string EmailAddress { get; set; }
        public bool Disabled { get; set; }
        public Guid FeedId { get; set; }
    }

    public class UserAccount : Account {
    }

    public class Group {
        public Guid Id { get; set; }
    }

    public class NotificationSetting {
        /// <param name="typeDisabled">One for each NotificationType, in its order.</param>
        public NotificationSetting(Guid id, Guid accountId, bool disabled, bool dailyDigestDisabled, params bool[] typeDisabled) {
            Disabled = disabled;
            DailyDigestDisabled = dailyDigestDisabled;
            // Kept as given, so its length and order are the caller's; NotificationData indexes it
            // with (int)type.
            TypeDisabled = typeDisabled;
        }

        public bool Disabled { get; }
        public bool DailyDigestDisabled { get; }
        public bool[] TypeDisabled { get; }
    }

    public class AccountData {
        public bool IsInGroup(Account account, Group group) {
            // count(*) is read as a bool: true when at least one GroupMembers row links the
            // account to the group.
            using (var db = Db.Open()) return db.ExecuteScalar<bool>("select count(*) from GroupMembers where GroupId = @groupId and AccountId = @accountId", new { groupId = group.Id, accountId = account.Id });
        }

        public Group GetGroup(Guid id) {
            using (var db = Db.Open()) return db.QuerySingleOrDefault<Group>("select * from Groups where Id = @id", new { id });
        }

        public Account GetAccount(Guid id, SecurityContext context) { return Query("where Id = @id", new { id }).SingleOrDefault(); }

        public Account GetWorkerAccount() { return GetAccount(DatabaseConstants.AccountIds.Worker, null); }

        public Account GetAccountByEmail(string email) { return Query("where EmailAddress = @email", new { email }).FirstOrDefault(); }

        public Account GetLinkedAccount(string key, string value, Guid providerId) {
            // When providerId is DatabaseConstants.AuthenticationProviders.Any, the provider test
            // passes for every row, so the first account linked under that key and value by any
            // provider is returned; otherwise only that provider's links count.
            return Query("where Id in (select AccountId from LinkedAccounts where Key = @key and Value = @value and (@providerId = @any or ProviderId = @providerId))",
                new { key, value, providerId, any = DatabaseConstants.AuthenticationProviders.Any }).FirstOrDefault();
        }

        public bool CanViewPublicContent(Guid accountId) {
            using (var db = Db.Open()) return db.ExecuteScalar<bool>("select CanViewPublicContent from Accounts where Id = @accountId", new { accountId });
        }

        public List<UserAccount> ListUsers(out int totalCount) {
            // The anonymous member takes the constant's own name, User, which is what @User binds
            // to; totalCount is simply the number of rows returned.
            var users = Query("where FeedId in (select FeedId from Feeds where EntityTypeId = @User)", new { DatabaseConstants.EntityTypes.User });
            totalCount = users.Count;
            return users;
        }

        public NotificationSetting GetNotificationSettingByAccountId(Guid accountId) {
            using (var db = Db.Open()) {
                var row = db.QuerySingleOrDefault("select * from NotificationSettings where AccountId = @accountId", new { accountId });
                if (row == null) return null;
                // DisabledTypes holds comma-separated NotificationType names. Null becomes "",
                // which splits into one empty entry that matches no name, so every type stays
                // enabled. Entries are compared exactly, so a name written with a space after its
                // comma does not match.
                var disabledTypes = ((string)row.DisabledTypes ?? "").Split(',');
                // Id is stored as text and the flags as integers, where only 1 counts as true. The
                // array has one element per NotificationType name in Enum.GetNames order, each
                // true when that name is in the list.
                return new NotificationSetting(Guid.Parse(row.Id), accountId, row.Disabled == 1, row.DailyDigestDisabled == 1,
                    Enum.GetNames<NotificationType>().Select(x => disabledTypes.Contains(x)).ToArray());
            }
        }

        /// <summary>Creates the listed accounts not linked yet, with their feed, updates (and enables) the others, disables those no longer listed.</summary>
        public void SynchronizeWith(IEnumerable<AccountProvider> providers, FeedData feeds) {
            using (var db = Db.Open())
                foreach (var provider in providers) {
                    // Listed once into a list so the same accounts drive both the create-or-update
                    // loop and the keys of the closing disable step.
                    var listed = provider.ListAccounts().ToList();
                    foreach (var x in listed) {
                        var account = GetLinkedAccount("AccountProvider/Id", x.Id, provider.Id);
                        // An account already linked keeps its id and a new one gets a fresh Guid;
                        // the provider's own id becomes the LinkedAccounts value under
                        // 'AccountProvider/Id'.
                        var row = new { Id = account?.Id ?? Guid.NewGuid(), x.Name, x.EmailAddress, ProviderId = provider.Id, Key = x.Id };
                        // A new account gets its own User feed and two links, one holding the
                        // provider's id and one its name. An existing one is re-enabled and has
                        // both its name and its name link refreshed, so an account the provider
                        // lists again comes back after being disabled.
                        if (account == null)
                            db.Execute("insert into Accounts (Id, Name, EmailAddress, FeedId) values (@Id, @Name, @EmailAddress, @FeedId); "
                                + "insert into LinkedAccounts values (@Id, @ProviderId, 'AccountProvider/Id', @Key), (@Id, @ProviderId, 'AccountProvider/Name', @Name)",
                                new { row.Id, x.Name, x.EmailAddress, FeedId = feeds.CreateFeed(DatabaseConstants.EntityTypes.User), row.ProviderId, row.Key });
                        else
                            db.Execute("update Accounts set Name = @Name, EmailAddress = @EmailAddress, Disabled = 0 where Id = @Id; "
                                + "update LinkedAccounts set Value = @Name where AccountId = @Id and Key = 'AccountProvider/Name'", row);
                    }
                    // Runs after the loop, so it sees the accounts just inserted. Every account
                    // this provider linked whose provider id is not in the current list is
                    // disabled, never deleted.
                    db.Execute("update Accounts set Disabled = 1 where Id in (select AccountId from LinkedAccounts where ProviderId = @Id and Key = 'AccountProvider/Id' and Value not in @keys)",
                        new { provider.Id, keys = listed.Select(x => x.Id) });
                }
        }

        /// <summary>
        /// The where text is concatenated into the SQL, so callers pass fixed clauses and put
        /// values in args.
        /// </summary>
        internal static List<UserAccount> Query(string where, object args) {
            using (var db = Db.Open()) return db.Query<UserAccount>("select * from Accounts " + where, args).ToList();
        }
    }
}
