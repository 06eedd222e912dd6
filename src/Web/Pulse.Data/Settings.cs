using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Neudesic.Identity.Synchronization;

namespace Pulse.Data {
    /// <summary>The one row of Settings.</summary>
    public class Settings {
        public string SiteUrl { get; set; }
        public string SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string MailFrom { get; set; }
        public string IncomingMailHost { get; set; }
        public int IncomingMailPort { get; set; }
        public string IncomingMailUser { get; set; }
        public string IncomingMailPassword { get; set; }
        public TimeSpan ScheduledTaskRunMaxAge { get; set; }
        public TimeSpan MessageArchiveTaskMaxAge { get; set; }
        public int LogMaxEntries { get; set; }
        public List<AuthenticationProvider> AuthenticationProviders { get; set; }

        /// <summary>The address of path under the SiteUrl of the Settings row.</summary>
        public static string Link(string path) { return PulseConfiguration.Current.GetSettings().SiteUrl.TrimEnd('/') + "/" + path; }
    }

    /// <summary>A row of AuthenticationProviders; AccountSource names the file of its accounts.</summary>
    public class AuthenticationProvider {
        public Guid Id { get; set; }
        public bool SupportsAccountSync { get; set; }
        public string AccountSource { get; set; }

        public AccountProvider CreateAccountProvider() { return new FileAccountProvider(AccountSource) { Id = Id }; }
    }

    public class CdnConfig {
        public bool ForDocument { get; set; }
        public bool ForVideo { get; set; }
        public bool Disabled { get; set; }
        public List<FileVersion> FileVersionRows { get; set; }

        public void UploadFileToCdn() { throw new NotImplementedException(); }
    }

    public class FileVersion {
        public Guid Id { get; set; }
        public string ContentType { get; set; }
    }

    public class SettingsData {
        public Settings GetSettings() {
            using (var db = Db.Open()) {
                var settings = db.QuerySingle<Settings>("select * from Settings");
                settings.AuthenticationProviders = db.Query<AuthenticationProvider>("select * from AuthenticationProviders").ToList();
                return settings;
            }
        }

        public IEnumerable<CdnConfig> GetCdnConfigs() { throw new NotImplementedException(); }
    }

    public class FileData {
        public List<FileVersion> ListFileVersions(Guid fileId) { return Query("where FileId = @fileId", new { fileId }); }

        internal static List<FileVersion> Query(string where, object args) {
            using (var db = Db.Open()) return db.Query<FileVersion>("select * from FileVersions " + where, args).ToList();
        }
    }

    public class LogData {
        /// <summary>Deletes the oldest LogEntries past the Settings row's LogMaxEntries.</summary>
        public void CleanLog() {
            using (var db = Db.Open())
                db.Execute("delete from LogEntries where Id <= (select Id from LogEntries order by Id desc limit 1 offset (select LogMaxEntries from Settings))");
        }
    }

    public class Video {
        public Video(Guid videoId, Guid activityId, Guid userId) { }

        public void EncodeVideo() { throw new NotImplementedException(); }
    }
}
