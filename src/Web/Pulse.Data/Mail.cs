using System;
using System.Net.Mail;
using Neudesic.Scheduling.Data;

namespace Pulse.Data {
    public class MailData {
        public bool CanSendNotificationEmail { get { return !string.IsNullOrEmpty(Backend.Current.Settings.GetSettings().SmtpHost); } }

        public void SendMailMessage(MailMessage message) { throw new NotImplementedException(); }

        public void SendQueuedMailMessage(Guid mailMessageId, Task task) { throw new NotImplementedException(); }
    }

    public class NotificationData {
        public void SendActivityNotification(NotificationType type, Account account, Activity activity, Conversation conversation, object data) { throw new NotImplementedException(); }
    }

    public class DailyDigest {
        public DailyDigest(UserAccount user, DateTime since) { throw new NotImplementedException(); }

        public bool HasItems { get; }
        public MailMessage Message { get; }
    }

    public class IncomingMailPoller {
        public void Poll() { throw new NotImplementedException(); }
    }
}
