/*
 * Holds the ids, codes and enums that the data and kernel code share with database rows. Dapper
 * stores enum values as integers, so reordering members changes what existing rows and tasks mean.
 */
using System;

namespace Pulse.Data {
    public static class DatabaseConstants {
        public static class GroupIds {
            public static readonly Guid Administrators = new Guid("00000000-0000-0000-0002-000000000001");
        }

        public static class AccountIds {
            public static readonly Guid Worker = new Guid("00000000-0000-0000-0003-000000000001");
        }

        public static class EntityTypes {
            public const int User = 1, System = 2, Group = 3;
        }

        public static class Rights {
            public const int ManageFeed = 1;
        }

        public static class AuthenticationProviders {
            public static readonly Guid Any = Guid.Empty;
        }
    }

    public enum PulseTaskType {
        /// <summary>
        /// Numbering starts at 1 and counts up, so NotifyActivityDelivery is 9 and CleanLog is 14.
        /// </summary>
        MembershipSyncTask = 1, SystemFeedPollTask, IncomingMailPollTask, ArchiveMessageTask, CleanupScheduledTaskRunsTask, EmailLinksTask, ScheduleDailyDigests,
        DailyDigest, NotifyActivityDelivery, DeliverPending, SendTaskReminders, UploadDataToCdn, EncodeVideo, CleanLog
    }

    public enum NotificationType { ShareArticle, Question, ShareUrl, ShareFile, NewVersion, AssignedTask, StatusUpdate, Image, ShareVideo, TaskReminder }

    /// <summary>
    /// Pending is 0, which is the State that DeliverPendingActivities writes on insert; SetState
    /// changes it afterwards.
    /// </summary>
    public enum ActivityDeliveryState { Pending, Delivered }

    public enum FileProcessingStatusType { None, InProgress, Completed, HasError }

    public enum AuthorizationTicketType { Username, ProviderId, Email }

    public class NotFoundPulseException : Exception {
        public NotFoundPulseException(string message) : base(message) { }
    }
}
