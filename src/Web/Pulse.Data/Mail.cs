/*
 * Sends mail over SMTP and polls a POP3 mailbox, reading hosts, ports, credentials and the sender
 * address from the settings on each call. Mail is built by Compose and sent by SendMailMessage,
 * which activity notifications and queued MailMessages rows go through. DailyDigest only builds
 * its message and leaves sending to its caller. IncomingMailPoller turns mail from known senders
 * into shared text on their feed.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Dapper;
using MailKit.Net.Pop3;
using Neudesic.Scheduling.Data;

namespace Pulse.Data {
    /// <summary>Sends mail through the SMTP host and port of the Settings row.</summary>
    public class MailData {
        /// <summary>
        /// Mail can be sent only when a non-empty SmtpHost is set.
        /// </summary>
        public bool CanSendNotificationEmail { get { return !string.IsNullOrEmpty(Backend.Current.Settings.GetSettings().SmtpHost); } }

        public void SendMailMessage(MailMessage message) {
            var settings = Backend.Current.Settings.GetSettings();
            using (var smtp = new SmtpClient(settings.SmtpHost, settings.SmtpPort)) smtp.Send(message);
        }

        public void SendQueuedMailMessage(Guid mailMessageId, Task task) {
            using (var db = Db.Open()) {
                // QuerySingle throws unless exactly one row has the id. Sent is written only after
                // SendMailMessage returns, so a send that throws leaves the row unmarked.
                var mail = db.QuerySingle("select * from MailMessages where Id = @mailMessageId", new { mailMessageId });
                SendMailMessage(Compose((string)mail.ToAddress, (string)mail.Subject, (string)mail.Body));
                db.Execute("update MailMessages set Sent = @now where Id = @mailMessageId", new { mailMessageId, now = DateTime.UtcNow });
            }
        }

        internal static MailMessage Compose(string to, string subject, string body) {
            return new MailMessage(Backend.Current.Settings.GetSettings().MailFrom, to, subject, body);
        }
    }

    public class NotificationData {
        /// <summary>Mails the account about the activity, unless its NotificationSetting turns that type, or all, off.</summary>
        public void SendActivityNotification(NotificationType type, Account account, Activity activity, Conversation conversation, object data) {
            var setting = Backend.Current.Accounts.GetNotificationSettingByAccountId(account.Id);
            // No settings row means every notification goes out; otherwise Disabled turns all
            // types off, and the type's own flag turns off just that one.
            if (setting == null || !(setting.Disabled || setting.TypeDisabled[(int)type]))
                Backend.Current.Mail.SendMailMessage(MailData.Compose(account.EmailAddress, "Pulse: " + type, activity.Text + "\n" + Settings.Link("activities/" + activity.Id)));
        }
    }

    /// <summary>The activities of the feeds the user follows since a time, as a mail to the user.</summary>
    public class DailyDigest {
        public DailyDigest(UserAccount user, DateTime since) {
            // Only feeds the user follows, from since onwards, oldest first.
            var activities = ActivityData.Query("where FeedId in (select FeedId from Follows where AccountId = @Id) and Created >= @since order by Created", new { user.Id, since });
            HasItems = activities.Count > 0;
            // Each activity becomes its text and its link on two lines. With no activities the
            // body is empty and HasItems is false, so the caller can skip sending.
            Message = MailData.Compose(user.EmailAddress, "Pulse: your daily digest", string.Join("\n", activities.Select(x => x.Text + "\n" + Settings.Link("activities/" + x.Id))));
        }

        public bool HasItems { get; }
        public MailMessage Message { get; }
    }

    public class IncomingMailPoller {
        /// <summary>Shares the text (else the HTML's text) of each mail in the POP3 mailbox of the Settings row on its sender's feed, then deletes them all there.</summary>
        public void Poll() {
            var settings = Backend.Current.Settings.GetSettings();
            using (var pop3 = new Pop3Client()) {
                pop3.Connect(settings.IncomingMailHost, settings.IncomingMailPort);
                pop3.Authenticate(settings.IncomingMailUser, settings.IncomingMailPassword);
                for (var i = 0; i < pop3.Count; i++) {
                    var message = pop3.GetMessage(i);
                    var sender = Backend.Current.Accounts.GetAccountByEmail(message.From.Mailboxes.First().Address);
                    // The regex first drops style and script elements with their content (\1 makes
                    // the closing tag match the opening name), then every other tag, and then
                    // entities are decoded; for example <p>and in <b>HTML</b></p> becomes 'and in
                    // HTML'.
                    if (sender != null) Backend.Current.Activities.ShareText((message.TextBody ?? WebUtility.HtmlDecode(Regex.Replace(message.HtmlBody ?? "", "(?s)<(style|script).*?</\\1>|<[^>]*>", ""))).Trim(), Backend.Current.Feeds.GetPrimaryAccountFeedFilter(sender).FeedFilterId, sender.Id);
                    // Deleted whether or not the sender had an account, so mail from unknown
                    // senders is discarded too.
                    pop3.DeleteMessage(i);
                }
                // Passing true sends QUIT; POP3 removes messages marked by DELE only when the
                // session ends that way.
                pop3.Disconnect(true);
            }
        }
    }
}
