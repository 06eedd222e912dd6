/*
 * Holds the process-wide data classes and the Scheduler, with the configuration and per-thread
 * caller contexts they read. Backend.Current is created on first use unless it has been set
 * earlier. Constructing a Backend runs the embedded Schema.sql. PulseConfiguration reads its
 * values from the application configuration once, when its type is first used.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using Dapper;
using Neudesic.Scheduling;
using Pulse.Data;

namespace Pulse {
    /// <summary>The data classes of the database of PulseConfiguration.Current; creating it applies the schema.</summary>
    public class Backend {
        static Backend _current;

        public static Backend Current {
            get { return _current ?? (_current = new Backend()); }
            set { _current = value; }
        }

        public Backend() {
            var config = PulseConfiguration.Current;
            // Runs on every construction, so Schema.sql is executed again each time a Backend is
            // made.
            using (var db = Db.Open())
            using (var schema = new StreamReader(typeof(Backend).Assembly.GetManifestResourceStream("Schema.sql")))
                db.Execute(schema.ReadToEnd());
            // The lambdas capture this configuration object and read its connection strings at
            // each open. Later changes to its properties therefore reach the scheduler, but
            // assigning a new PulseConfiguration.Current does not. Tasks use ConnectionString and
            // the queue uses QueueConnectionString.
            Scheduler = new Scheduler(() => Db.Open(config.ConnectionString), () => Db.Open(config.QueueConnectionString));
        }

        public Scheduler Scheduler { get; }
        public FeedData Feeds { get; } = new FeedData();
        public ActivityData Activities { get; } = new ActivityData();
        public AccountData Accounts { get; } = new AccountData();
        public MailData Mail { get; } = new MailData();
        public SettingsData Settings { get; } = new SettingsData();
        public NotificationData Notifications { get; } = new NotificationData();
        public FileData Files { get; } = new FileData();
        public LogData Logs { get; } = new LogData();
    }

    public class PulseConfiguration {
        /// <summary>
        /// A missing connection string gives null. WorkerMaxRequests defaults to 1, and a
        /// non-numeric value makes int.Parse throw when the type is initialized.
        /// </summary>
        public static PulseConfiguration Current { get; set; } = new PulseConfiguration {
            ConnectionString = ConfigurationManager.ConnectionStrings["Pulse"]?.ConnectionString,
            QueueConnectionString = ConfigurationManager.ConnectionStrings["PulseQueue"]?.ConnectionString,
            WorkerMaxRequests = int.Parse(ConfigurationManager.AppSettings["WorkerMaxRequests"] ?? "1")
        };

        public string ConnectionString { get; set; }
        public string QueueConnectionString { get; set; }
        public int WorkerMaxRequests { get; set; }

        public Settings GetSettings() { return Backend.Current.Settings.GetSettings(); }
    }

    public class PulseContext {
        [ThreadStatic]
        static PulseContext _current;

        public PulseContext(SecurityContext securityContext, FeedContext feedContext) { SecurityContext = securityContext; }

        public static PulseContext Current { get { return _current; } }

        /// <summary>
        /// Unlike RestOperationContext.WithContext, this sets the context without restoring the
        /// previous one, and only for the current thread.
        /// </summary>
        public static void SetCurrentContext(PulseContext context) { _current = context; }

        public SecurityContext SecurityContext { get; }
    }

    public class SecurityContext {
        public SecurityContext(Account account, bool isSysAdmin, bool canViewPublicContent = false, IEnumerable<Guid> groupIds = null, IEnumerable<Guid> rightIds = null) { Account = account; IsSysAdmin = isSysAdmin; }

        public Account Account { get; }

        public bool IsSysAdmin { get; }
    }

    public class FeedContext {
        public FeedContext(IFeedFilter feedFilter) { }
    }
}
