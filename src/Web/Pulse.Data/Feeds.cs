/*
 * Reads and writes feeds, feed filters, pages, direct-message delivery records, feed sources and
 * file processing status. Each method opens its own connection through Db.Open and closes it on
 * return. Stream lookups try accounts first and fall back to pages. A direct message stays
 * undelivered while some conversation member other than its sender has no DirectMessageDeliveries
 * row for it, and MarkDelivered adds that row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Dapper;

namespace Pulse.Data {
    public interface IHasFeed {
        Guid FeedId { get; }
    }

    public interface IFeed {
        Guid FeedId { get; }
        int EntityTypeId { get; }
    }

    public interface IFeedFilter {
        Guid FeedFilterId { get; }
        Guid FeedId { get; }
    }

    public class Feed : IFeed {
        public Guid FeedId { get; set; }
        public int EntityTypeId { get; set; }
    }

    public class FeedFilter : IFeedFilter {
        public Guid FeedFilterId { get; set; }
        public Guid FeedId { get; set; }
    }

    public class Page : IHasFeed {
        public Guid Id { get; set; }
        public Guid FeedId { get; set; }
    }

    public class FeedSource {
        public Guid Id { get; set; }
    }

    /// <summary>A row of FeedSources: its Url (http(s) or file://) holds one update a line.</summary>
    public class PollingFeedSource : FeedSource {
        public string Url { get; set; }
        public string FeedFormat { get; set; }
        public bool AllowImpersonation { get; set; }
        public string SigningKey { get; set; }

        public IEnumerable<string> GetUpdates() {
            using (var web = new WebClient()) return web.DownloadString(Url).Split('\n').Select(x => x.Trim()).Where(x => x != "").ToList();
        }
    }

    public class DirectMessage {
        public Guid Id { get; set; }
        public Guid ConversationId { get; set; }
        public string Text { get; set; }
    }

    public class Conversation {
        public Guid Id { get; set; }
    }

    public class FeedData {
        /// <summary>
        /// Pairs each member of a conversation with each message in it, and keeps the pairs where
        /// the member is not the sender and has no delivery row for that message.
        /// </summary>
        const string undeliveredMembers = "from ConversationMembers c join DirectMessages m on m.ConversationId = c.ConversationId "
            + "where c.AccountId <> m.SenderId and c.AccountId not in (select AccountId from DirectMessageDeliveries where MessageId = m.Id)";

        public List<DirectMessage> ListUndeliveredDirectMessages() {
            // A message appears once even when several members still lack it, because the outer
            // select filters DirectMessages by id.
            using (var db = Db.Open()) return db.Query<DirectMessage>("select * from DirectMessages where Id in (select m.Id " + undeliveredMembers + ")").ToList();
        }

        public List<UserAccount> ListUndeliveredConversationMembers(Guid messageId) {
            // Adds a filter on one message to the shared condition, which gives the accounts still
            // waiting on that message.
            return AccountData.Query("where Id in (select c.AccountId " + undeliveredMembers + " and m.Id = @messageId)", new { messageId });
        }

        public bool IsDelivered(DirectMessage message, Account account) {
            // count(*) converts to true for any count above 0.
            using (var db = Db.Open()) return db.ExecuteScalar<bool>("select count(*) from DirectMessageDeliveries where MessageId = @messageId and AccountId = @accountId", new { messageId = message.Id, accountId = account.Id });
        }

        public void MarkDelivered(DirectMessage message, Account account, string channel) {
            // After this insert, the account no longer appears in the two undelivered lists above
            // for this message.
            using (var db = Db.Open()) db.Execute("insert into DirectMessageDeliveries (MessageId, AccountId, Channel) values (@messageId, @accountId, @channel)", new { messageId = message.Id, accountId = account.Id, channel });
        }

        public DirectMessage GetDirectMessage(Guid id) {
            using (var db = Db.Open()) return db.QuerySingle<DirectMessage>("select * from DirectMessages where Id = @id", new { id });
        }

        public Conversation GetConversation(Guid id) {
            using (var db = Db.Open()) return db.QuerySingle<Conversation>("select * from Conversations where Id = @id", new { id });
        }

        public void Notify(Conversation conversation, DirectMessage message, Account account) {
            // Settings.Link trims a trailing slash from SiteUrl, so the path joins it with exactly
            // one slash.
            Backend.Current.Mail.SendMailMessage(MailData.Compose(account.EmailAddress, "Pulse: a direct message", message.Text + "\n" + Settings.Link("conversations/" + conversation.Id)));
        }

        /// <summary>
        /// The first FeedFilters row of the account's feed, or null when there is none.
        /// </summary>
        public IFeedFilter GetPrimaryAccountFeedFilter(Account account) { return getFeedFilter("where FeedId = @FeedId", new { account.FeedId }); }

        public IFeedFilter GetFeedFilter(Guid id, int right) { return getFeedFilter("where FeedFilterId = @id", new { id }); }

        public IFeedFilter GetFeedFilterByStream(Account account, int right) { return GetPrimaryAccountFeedFilter(account); }

        public IFeed GetFeed(Guid feedId, SecurityContext context) {
            using (var db = Db.Open()) return db.QuerySingleOrDefault<Feed>("select * from Feeds where FeedId = @feedId", new { feedId });
        }

        public IFeed GetParentFeed(Guid feedId) { return GetFeed(feedId, null); }

        public IHasFeed GetStreamByFeed(IFeed feed) { return getStream("FeedId = @FeedId", new { feed.FeedId }); }

        /// <summary>The account or page whose id is the last Guid in the address, e.g. {SiteUrl}/streams/{id}/activities.</summary>
        public IHasFeed GetStreamByUrl(Uri url) { return getStream("Id = @id", new { id = Db.IdIn(url) }); }

        public Page GetPageByExternalKey(string externalKey) { return getPage("where ExternalKey = @externalKey", new { externalKey }); }

        public Page GetPageByUrl(string url) { return getPage("where Url = @url", new { url }); }

        public Page CreatePageForUrl(Guid parentFeedId, string url, string title, string description, string externalKey, int? entityTypeId) {
            // The page gets a new feed of its own first, with Group as its entity type when none
            // is given.
            var page = new { Id = Guid.NewGuid(), FeedId = CreateFeed(entityTypeId ?? DatabaseConstants.EntityTypes.Group), parentFeedId, url, title, description, externalKey };
            using (var db = Db.Open())
                db.Execute("insert into Pages (Id, FeedId, ParentFeedId, Url, Title, Description, ExternalKey) values (@Id, @FeedId, @parentFeedId, @url, @title, @description, @externalKey)", page);
            return getPage("where Id = @Id", page);
        }

        /// <summary>Creates a feed and its primary feed filter.</summary>
        public Guid CreateFeed(int entityTypeId) {
            var feed = new { FeedId = Guid.NewGuid(), entityTypeId, FeedFilterId = Guid.NewGuid() };
            // Both inserts go in one command with positional values, so the column order must be
            // (FeedId, EntityTypeId) in Feeds and (FeedFilterId, FeedId) in FeedFilters.
            using (var db = Db.Open()) db.Execute("insert into Feeds values (@FeedId, @entityTypeId); insert into FeedFilters values (@FeedFilterId, @FeedId)", feed);
            return feed.FeedId;
        }

        public int? GetEntityTypeByCode(string code) {
            using (var db = Db.Open()) return db.QuerySingleOrDefault<int?>("select Id from EntityTypes where Code = @code", new { code });
        }

        public FeedSource GetFeedSource(Guid feedFilterId) {
            // Queried as PollingFeedSource, so a caller can cast the result to reach Url and
            // SigningKey; when a filter has several sources, the first is taken.
            using (var db = Db.Open()) return db.QueryFirstOrDefault<PollingFeedSource>("select * from FeedSources where FeedFilterId = @feedFilterId", new { feedFilterId });
        }

        public List<FileVersion> ListFileVersionsToUploadToCdn(Guid activityId) {
            // The subquery gives the activity's FileId; versions that already have a CdnUrl are
            // left out.
            return FileData.Query("where FileId = (select FileId from Activities where Id = @activityId) and CdnUrl is null", new { activityId });
        }

        public Guid? GetVideoIdByActivityId(Guid activityId) {
            // Null when the activity is missing or its Kind is not ShareVideo.
            using (var db = Db.Open()) return db.QuerySingleOrDefault<Guid?>("select FileId from Activities where Id = @activityId and Kind = 'ShareVideo'", new { activityId });
        }

        public void UpdateFileProcessingStatus(Guid fileId, Guid? versionId, FileProcessingStatusType status, string message = null) {
            // A null versionId updates every version of the file; otherwise only that version
            // changes.
            using (var db = Db.Open()) db.Execute("update FileVersions set Status = @status, StatusMessage = @message where FileId = @fileId and (@versionId is null or Id = @versionId)", new { fileId, versionId, status, message });
        }

        static FeedFilter getFeedFilter(string where, object args) {
            using (var db = Db.Open()) return db.QueryFirstOrDefault<FeedFilter>("select * from FeedFilters " + where, args);
        }

        /// <summary>
        /// The same where text and args go to both Accounts and Pages, so both tables need the
        /// columns it names.
        /// </summary>
        static IHasFeed getStream(string where, object args) { return (IHasFeed)AccountData.Query("where " + where, args).FirstOrDefault() ?? getPage("where " + where, args); }

        static Page getPage(string where, object args) {
            using (var db = Db.Open()) return db.QueryFirstOrDefault<Page>("select * from Pages " + where, args);
        }
    }
}
