/*
 * Posts statuses and comments and changes a page's privacy. Each action takes its ids from the URI
 * parameters of RestOperationContext and acts as the account of PulseContext.Current. Both
 * contexts are thread-static, so they must be set on the calling thread before any StreamService
 * method runs, or reading them throws NullReferenceException.
 */
using System;
using System.Collections.Specialized;
using Dapper;
using Pulse.Data;

namespace Pulse.Services {
    public class StatusUpdateRequest {
        public string Text { get; set; }
    }

    public class CommentRequest {
        public string Text { get; set; }
    }

    public class UpdatePrivacyRequest {
        public string Privacy { get; set; }
    }

    public class RestOperationContext {
        /// <summary>
        /// Thread-static, so each thread sees only the context it set itself.
        /// </summary>
        [ThreadStatic]
        static RestOperationContext _current;

        public RestOperationContext(Uri baseUri, NameValueCollection uriParameters, object request, object response) { UriParameters = uriParameters; }

        public static RestOperationContext Current { get { return _current; } }

        public NameValueCollection UriParameters { get; }

        public static void WithContext(RestOperationContext context, Action action) {
            var outer = _current;
            _current = context;
            // Installs the context only while action runs and restores the outer one even if
            // action throws, so calls can nest.
            try {
                action();
            } finally {
                _current = outer;
            }
        }
    }

    /// <summary>Acts on the stream of the current RestOperationContext as the account of PulseContext.Current.</summary>
    public class StreamService {
        static NameValueCollection uri { get { return RestOperationContext.Current.UriParameters; } }

        static Guid account { get { return PulseContext.Current.SecurityContext.Account.Id; } }

        /// <summary>Posts to the feed filter "feed-id", else to the feed of the account or page "stream-id".</summary>
        public void PostStatus(StatusUpdateRequest request) {
            using (var db = Db.Open()) {
                // feed-id is taken as a feed filter id as it stands. Without it, stream-id is
                // matched against both account and page ids, and the feed filter of that feed is
                // used; QuerySingle throws unless exactly one is found.
                var feedFilterId = uri["feed-id"] ?? db.QuerySingle<string>("select FeedFilterId from FeedFilters where FeedId in "
                    + "(select FeedId from Accounts where Id = @id union select FeedId from Pages where Id = @id)", new { id = uri["stream-id"] });
                Backend.Current.Activities.ShareText(request.Text, Guid.Parse(feedFilterId), account);
            }
        }

        public void PostComment(CommentRequest request) {
            using (var db = Db.Open())
                db.Execute("insert into Comments (Id, ActivityId, AuthorId, Text, Created) values (@Id, @activityId, @account, @Text, @now)",
                    new { Id = Guid.NewGuid(), activityId = uri["activity-id"], account, request.Text, now = DateTime.UtcNow });
        }

        public void UpdateStreamPrivacy(UpdatePrivacyRequest request) {
            using (var db = Db.Open())
                if (db.Execute("update Pages set Privacy = @Privacy where Id = @id and (@admin or ParentFeedId in (select FeedId from Accounts where Id = @account))",
                    new { request.Privacy, id = uri["stream-id"], admin = PulseContext.Current.SecurityContext.IsSysAdmin, account }) == 0)
                    throw new UnauthorizedAccessException("Only the page's owner or an administrator may change its privacy.");
        }
    }
}
