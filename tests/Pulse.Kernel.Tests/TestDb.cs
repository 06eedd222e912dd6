/*
 * Gives each test its own database files, users, single task runs and a polling wait. Fresh
 * replaces the process-wide PulseConfiguration.Current and Backend.Current, which is why the
 * assembly turns off parallel tests and why each test calls it first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Dapper;
using Microsoft.Data.Sqlite;
using Neudesic.Scheduling.Data;
using Pulse.Data;
using Pulse.Kernel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pulse.Kernel.Tests {
    static class TestDb {
        /// <summary>Points PulseConfiguration at new database files, applies the schema, and opens the main one.</summary>
        public static SqliteConnection Fresh() {
            var dir = Directory.CreateTempSubdirectory("pulse-test").FullName;
            PulseConfiguration.Current = new PulseConfiguration {
                ConnectionString = "Data Source=" + Path.Combine(dir, "pulse.db"),
                QueueConnectionString = "Data Source=" + Path.Combine(dir, "queue.db"),
                WorkerMaxRequests = 2
            };
            Backend.Current = new Backend();
            return Db.Open();
        }

        public static UserAccount AddUser(string email) {
            var user = new { id = Guid.NewGuid(), feedId = Backend.Current.Feeds.CreateFeed(DatabaseConstants.EntityTypes.User), email };
            // A null email is allowed and leaves the account without an address.
            using (var db = Db.Open()) db.Execute("insert into Accounts (Id, Name, EmailAddress, FeedId) values (@id, @email, @email, @feedId)", user);
            return (UserAccount)Backend.Current.Accounts.GetAccount(user.id, null);
        }

        public static void Run(PulseTaskType type, Dictionary<string, Guid> extensionIds = null) {
            var task = new Task(Guid.NewGuid(), type.ToString(), (int)type, DateTime.UtcNow, TimeSpan.Zero, true) { ExtensionIds = extensionIds ?? new Dictionary<string, Guid>() };
            // The task runs synchronously on this thread, so any exception it throws reaches the
            // test.
            new PulseWorker(Backend.Current.Scheduler, null, 1).ExecuteTask(task, new TaskRun { Id = Guid.NewGuid() });
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20) {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < until) Thread.Sleep(100);
            // Checking once more after the deadline fails the test on timeout while accepting a
            // condition that became true during the last interval.
            Assert.True(condition());
        }
    }
}
