/*
 * Tests the system feed poll task for each source format. Each test writes updates to a temporary
 * file, registers that file's URI as a feed source and runs the task once for the feed's primary
 * filter. Every test starts from a fresh database and then inspects Activities, Pages and
 * Comments. The account named 'news' that owns each polled feed is the author unless an update
 * says otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Dapper;
using Jose;
using Pulse.Data;
using Xunit;

namespace Pulse.Kernel.Tests {
    public class FeedPollTests {
        /// <summary>
        /// Stored as every source's key and used to sign the JWS lines, so tokens signed with it
        /// verify.
        /// </summary>
        const string key = "a shared secret of thirty-two ch";

        /// <summary>Polls the lines (' for ") as the feed source of a new feed of the entity type; gives the feed's id.</summary>
        static Guid poll(int entityTypeId, string format, bool allowImpersonation, params string[] lines) {
            var file = Path.GetTempFileName();
            // Swapping ' for " lets the tests write JSON without escapes.
            File.WriteAllLines(file, Array.ConvertAll(lines, x => x.Replace('\'', '"')));
            var source = new { Id = Guid.NewGuid(), account = Guid.NewGuid(), FeedId = Backend.Current.Feeds.CreateFeed(entityTypeId), url = new Uri(file).AbsoluteUri, format, allowImpersonation, key };
            using var db = Db.Open();
            // The FeedSources row is selected from the new feed's filters, so the source points at
            // the filter the task is then run for.
            db.Execute("insert into Accounts (Id, Name, FeedId) values (@account, 'news', @FeedId); "
                + "insert into FeedSources select @Id, FeedFilterId, @url, @format, @allowImpersonation, @key from FeedFilters where FeedId = @FeedId", source);
            // The task finds its filter through the FeedFilterId extension id.
            TestDb.Run(PulseTaskType.SystemFeedPollTask, new Dictionary<string, Guid> { ["FeedFilterId"] = Backend.Current.Feeds.GetPrimaryAccountFeedFilter(new Account { FeedId = source.FeedId }).FeedFilterId });
            return source.FeedId;
        }

        [Fact]
        public void TextLinesAreSharedOnTheSystemFeed() {
            using var db = TestDb.Fresh();
            // The trailing empty line must not become an activity, or QuerySingle would find two
            // rows.
            var feedId = poll(DatabaseConstants.EntityTypes.System, "text", false, "build 512 is out", "");
            Assert.Equal("build 512 is out", db.QuerySingle<string>("select Text from Activities where FeedId = @feedId and AuthorId = (select Id from Accounts where FeedId = @feedId)", new { feedId }));
        }

        [Fact]
        public void JsonStatusGoesToTheSystemFeedAFoundOrNewPageOrTheStreamNamed() {
            using var db = TestDb.Fresh();
            var ann = TestDb.AddUser("ann@example.com");
            // The second line names a page by external key, url, title and type and creates it
            // under the polled feed. The third reuses that key without details, so it lands on the
            // same page. The fourth addresses ann's stream by its URL.
            var feedId = poll(DatabaseConstants.EntityTypes.System, "application/json", false,
                "{'data':{'text':'on the feed'}}",
                "{'externalKey':'crm-42','url':'http://crm/42','title':'Acme','type':'Group','data':{'text':'deal closed'}}",
                "{'externalKey':'crm-42','data':{'text':'invoice sent'}}",
                "{'to':'http://localhost:8080/streams/" + ann.Id + "/activities','data':{'text':'hi ann'}}");
            var page = db.QuerySingle("select * from Pages where ExternalKey = 'crm-42' and ParentFeedId = @feedId and Title = 'Acme'", new { feedId });
            string on(string feed) => string.Join(",", db.Query<string>("select Text from Activities where FeedId = @feed order by Text", new { feed }));
            Assert.Equal("on the feed", on(feedId.ToString()));
            Assert.Equal("deal closed,invoice sent", on(page.FeedId));
            Assert.Equal("hi ann", on(ann.FeedId.ToString()));
        }

        [Fact]
        public void JwsUpdatesArePostedOnlyWhenTheyVerifyWithTheSourcesKey() {
            using var db = TestDb.Fresh();
            // The second token is signed with the key in upper case, so its signature fails and
            // only the first update is posted.
            poll(DatabaseConstants.EntityTypes.System, "jws", false,
                JWT.Encode("{'data':{'text':'signed'}}", Encoding.UTF8.GetBytes(key), JwsAlgorithm.HS256),
                JWT.Encode("{'data':{'text':'forged'}}", Encoding.UTF8.GetBytes(key.ToUpper()), JwsAlgorithm.HS256));
            Assert.Equal("signed", db.QuerySingle<string>("select Text from Activities"));
        }

        [Fact]
        public void JsonCommentAndPrivacyActOnTheActivityAndPageNamed() {
            using var db = TestDb.Fresh();
            var page = Backend.Current.Feeds.CreatePageForUrl(Guid.NewGuid(), "http://crm/7", "Beta", null, null, null);
            var activity = Guid.NewGuid();
            db.Execute("insert into Activities (Id, Kind, FeedId) values (@activity, 'StatusUpdate', @FeedId)", new { activity, page.FeedId });
            // Updates addressed to an activity's comments URL and a page's privacy URL act on that
            // activity and that page, not on the feed.
            poll(DatabaseConstants.EntityTypes.System, "application/json", false,
                "{'to':'http://localhost:8080/activities/" + activity + "/comments','data':{'text':'well done'}}",
                "{'to':'http://localhost:8080/streams/" + page.Id + "/privacy','data':{'privacy':'private'}}");
            // The comment's author is the source's news account.
            Assert.Equal(activity, db.QuerySingle<Guid>("select ActivityId from Comments where Text = 'well done' and AuthorId = (select Id from Accounts where Name = 'news')"));
            Assert.Equal("private", db.QuerySingle<string>("select Privacy from Pages"));
        }

        [Fact]
        public void PostAsImpersonatesOnlyWhereTheSourceAllowsIt() {
            using var db = TestDb.Fresh();
            var ann = TestDb.AddUser("ann@example.com");
            const string update = "{'postAs':'ann@example.com','postAsType':'Email','data':{'text':'as ann'}}";
            // Without allowImpersonation a postAs update is dropped entirely rather than posted
            // under the news account. With it, the email address resolves to ann, who becomes the
            // author.
            poll(DatabaseConstants.EntityTypes.System, "application/json", false, update);
            Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from Activities"));
            poll(DatabaseConstants.EntityTypes.System, "application/json", true, update);
            Assert.Equal(ann.Id, db.QuerySingle<Guid>("select AuthorId from Activities"));
        }

        [Fact]
        public void OnlySystemFeedsArePolled() {
            // Only resets the database; the poll needs no handle of its own.
            TestDb.Fresh().Dispose();
            // A feed of the User entity type makes poll throw NotSupportedException.
            Assert.Throws<NotSupportedException>(() => poll(DatabaseConstants.EntityTypes.User, "text", false, "hello"));
        }
    }
}
