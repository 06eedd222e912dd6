using System;
using System.Collections.Specialized;

namespace Pulse.Services {
    public class StatusUpdateRequest {
    }

    public class CommentRequest {
    }

    public class UpdatePrivacyRequest {
    }

    public class RestOperationContext {
        public RestOperationContext(Uri baseUri, NameValueCollection uriParameters, object request, object response) { throw new NotImplementedException(); }

        public static void WithContext(RestOperationContext context, Action action) { throw new NotImplementedException(); }
    }

    public class StreamService {
        public void PostStatus(StatusUpdateRequest request) { throw new NotImplementedException(); }

        public void PostComment(CommentRequest request) { throw new NotImplementedException(); }

        public void UpdateStreamPrivacy(UpdatePrivacyRequest request) { throw new NotImplementedException(); }
    }
}
