/*
 * Checks the media tasks on real files. UploadDataToCdn copies file versions into CDN folders
 * chosen by content kind, and EncodeVideo turns a clip into MP4 through ffmpeg. Both tests build
 * their Activities and FileVersions rows by hand and run one task with TestDb.Run; the encoding
 * test needs an ffmpeg executable on the path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Dapper;
using Pulse.Data;
using Xunit;

namespace Pulse.Kernel.Tests {
    public class MediaTests {
        [Fact]
        public void VideoAndDocumentVersionsGoToTheirCdnsAndTheirAddressesAreRecorded() {
            using var db = TestDb.Fresh();
            var cdn = Directory.CreateTempSubdirectory().FullName;
            // The CDN URLs are file URIs of two temp subfolders, so uploads land as files the test
            // can read back.
            var ids = new { activity = Guid.NewGuid(), file = Guid.NewGuid(), video = Guid.NewGuid(), doc = Guid.NewGuid(), videos = new Uri(cdn + "/v").AbsoluteUri, docs = new Uri(cdn + "/d").AbsoluteUri };
            Directory.CreateDirectory(cdn + "/v");
            Directory.CreateDirectory(cdn + "/d");
            // Config v takes only videos and d only documents, so the webm version must go to v
            // and the pdf to d.
            db.Execute("insert into Activities (Id, Kind, FileId) values (@activity, 'ShareFile', @file); "
                + "insert into FileVersions (Id, FileId, ContentType, Content) values (@video, @file, 'video/webm', x'01'), (@doc, @file, 'application/pdf', x'02'); "
                + "insert into CdnConfigs (Id, Url, ForDocument, ForVideo) values ('v', @videos, 0, 1), ('d', @docs, 1, 0)", ids);

            TestDb.Run(PulseTaskType.UploadDataToCdn, new Dictionary<string, Guid> { ["ActivityId"] = ids.activity });

            Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(cdn + "/v/" + ids.video));
            Assert.Equal(new byte[] { 2 }, File.ReadAllBytes(cdn + "/d/" + ids.doc));
            Assert.Equal(ids.docs + "/" + ids.doc, db.QuerySingle<string>("select CdnUrl from FileVersions where Id = @doc", ids));
            Assert.Empty(Backend.Current.Feeds.ListFileVersionsToUploadToCdn(ids.activity));
        }

        [Fact]
        public void VideoIsEncodedToMp4OrItsErrorRecorded() {
            using var db = TestDb.Fresh();
            var clip = Path.GetTempFileName() + ".avi";
            Process.Start("ffmpeg", "-v error -f lavfi -i testsrc=duration=1:size=64x64:rate=5 " + clip).WaitForExit();
            var ids = new { good = Guid.NewGuid(), bad = Guid.NewGuid(), clip = File.ReadAllBytes(clip) };
            // Each activity's id doubles as its FileId and version id; the bad version is one zero
            // byte labelled video/mp4.
            db.Execute("insert into Activities (Id, Kind, FileId) values (@good, 'ShareVideo', @good), (@bad, 'ShareVideo', @bad); "
                + "insert into FileVersions (Id, FileId, ContentType, Content) values (@good, @good, 'video/x-msvideo', @clip), (@bad, @bad, 'video/mp4', x'00')", ids);

            TestDb.Run(PulseTaskType.EncodeVideo, new Dictionary<string, Guid> { ["ActivityId"] = ids.good, ["UserId"] = ids.good });
            Assert.Throws<InvalidOperationException>(() => TestDb.Run(PulseTaskType.EncodeVideo, new Dictionary<string, Guid> { ["ActivityId"] = ids.bad, ["UserId"] = ids.bad }));

            // SQLite's substr is 1-based, so this reads four bytes starting at the fifth and
            // compares their hex with a fixed value, alongside the new content type and status 2.
            Assert.Equal("video/mp4 2 66747970", db.QuerySingle<string>("select ContentType || ' ' || Status || ' ' || hex(substr(Content, 5, 4)) from FileVersions where Id = @good", ids));
            Assert.StartsWith("3 ffmpeg:", db.QuerySingle<string>("select Status || ' ' || StatusMessage from FileVersions where Id = @bad", ids));
        }
    }
}
