/*
 * Holds the site settings row and the rows that kernel tasks act on: authentication providers, CDN
 * targets, file versions and the log, plus video encoding. Rows are read through Dapper by column
 * name; UploadFileToCdn and EncodeVideo write their results back to FileVersions. UploadFileToCdn
 * needs its caller to fill FileVersionRows first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Dapper;
using Neudesic.Identity.Synchronization;

namespace Pulse.Data {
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
        public List<AuthenticationProvider> AuthenticationProviders {
            // Queries the table on every get, so two reads return two separate lists.
            get { using (var db = Db.Open()) return db.Query<AuthenticationProvider>("select * from AuthenticationProviders").ToList(); }
        }

        /// <summary>The address of path under the SiteUrl of the Settings row.</summary>
        public static string Link(string path) { return PulseConfiguration.Current.GetSettings().SiteUrl.TrimEnd('/') + "/" + path; }
    }

    /// <summary>A row of AuthenticationProviders; AccountSource names the file of its accounts.</summary>
    public class AuthenticationProvider {
        public Guid Id { get; set; }
        public bool SupportsAccountSync { get; set; }
        public string AccountSource { get; set; }

        /// <summary>
        /// Each call builds a new provider over the file named by AccountSource, with this row's
        /// Id.
        /// </summary>
        public AccountProvider CreateAccountProvider() { return new FileAccountProvider(AccountSource) { Id = Id }; }
    }

    /// <summary>A row of CdnConfigs: Url is the folder the files are PUT in (http(s), or file:// for a local folder).</summary>
    public class CdnConfig {
        public string Url { get; set; }
        public bool ForDocument { get; set; }
        public bool ForVideo { get; set; }
        public bool Disabled { get; set; }
        public List<FileVersion> FileVersionRows { get; set; }

        /// <summary>Puts each of FileVersionRows under Url, named by its id, and records its address on it.</summary>
        public void UploadFileToCdn() {
            using (var web = new WebClient())
            using (var db = Db.Open())
                foreach (var version in FileVersionRows) {
                    // A trailing slash on Url is trimmed, so each address is the folder, one
                    // slash, then the version id.
                    var address = Url.TrimEnd('/') + "/" + version.Id;
                    web.UploadData(address, "PUT", version.Content);
                    // Written after each PUT, so a failure mid-loop keeps the addresses already
                    // recorded and leaves later versions with a null CdnUrl, which
                    // ListFileVersionsToUploadToCdn returns again.
                    db.Execute("update FileVersions set CdnUrl = @address where Id = @Id", new { address, version.Id });
                }
        }
    }

    public class FileVersion {
        public Guid Id { get; set; }
        public string ContentType { get; set; }
        public byte[] Content { get; set; }
    }

    public class SettingsData {
        public Settings GetSettings() {
            // QuerySingle throws unless the table has exactly one row.
            using (var db = Db.Open()) return db.QuerySingle<Settings>("select * from Settings");
        }

        public IEnumerable<CdnConfig> GetCdnConfigs() {
            using (var db = Db.Open()) return db.Query<CdnConfig>("select * from CdnConfigs").ToList();
        }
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
        readonly Guid _videoId;

        public Video(Guid videoId, Guid activityId, Guid userId) { _videoId = videoId; }

        /// <summary>Encodes the newest version of the file to MP4 with ffmpeg, keeps that as its content and sets it Completed.</summary>
        public void EncodeVideo() {
            // rowid desc limit 1 takes the most recently inserted version; Single throws when the
            // file has none.
            var version = FileData.Query("where FileId = @_videoId order by rowid desc limit 1", new { _videoId }).Single();
            var input = Path.GetTempFileName();
            try {
                File.WriteAllBytes(input, version.Content);
                using (var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", new[] { "-y", "-v", "error", "-i", input, input + ".mp4" }) { RedirectStandardError = true })) {
                    // Reading stderr to the end before WaitForExit keeps ffmpeg from blocking on a
                    // full pipe.
                    var error = ffmpeg.StandardError.ReadToEnd();
                    ffmpeg.WaitForExit();
                    if (ffmpeg.ExitCode != 0) throw new InvalidOperationException("ffmpeg: " + error.Trim());
                }
                using (var db = Db.Open())
                    db.Execute("update FileVersions set Content = @content, ContentType = 'video/mp4' where Id = @Id", new { content = File.ReadAllBytes(input + ".mp4"), version.Id });
            } finally {
                // Both temp files are deleted whether or not encoding succeeded; Completed is set
                // only when this block finishes without throwing.
                File.Delete(input);
                File.Delete(input + ".mp4");
            }
            Backend.Current.Feeds.UpdateFileProcessingStatus(_videoId, version.Id, FileProcessingStatusType.Completed);
        }
    }
}
