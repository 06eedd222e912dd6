/*
 * Runs a whole PulseKernel against a fresh test database and judges it only through the Tasks and
 * TaskRuns tables. One test hides the Tasks table while the kernel starts and expects finished
 * runs once it is back. The other seeds five tasks and checks which ran, which recorded an error
 * and how each was rescheduled.
 */
using System;
using System.Threading;
using Dapper;
using Neudesic.Scheduling.Data;
using Pulse.Data;
using Xunit;

namespace Pulse.Kernel.Tests {
    public class KernelTests {
        [Fact]
        public void CrashedProcessesAreStartedAgainAfterRestartDelay() {
            using var db = TestDb.Fresh();
            // While Tasks is renamed, kernel work that reads it fails; the table comes back after
            // the sleep and the kernel must recover on its own.
            db.Execute("alter table Tasks rename to MovedTasks");
            var kernel = new PulseKernel { RestartDelay = 300 };
            kernel.Start();
            Thread.Sleep(1000);
            db.Execute("alter table MovedTasks rename to Tasks");
            TestDb.WaitFor(() => db.ExecuteScalar<int>("select count(*) from TaskRuns where Ended is not null") == 8);
            kernel.Stop();
        }

        [Fact]
        public void RunsOfQueuedAndNonQueuedTasksEndOrRecordTheirError() {
            using var db = TestDb.Fresh();
            db.Execute("delete from Tasks");
            var scheduler = Backend.Current.Scheduler;
            var now = DateTime.UtcNow;
            scheduler.Schedule(new Task(Guid.NewGuid(), "once", (int)PulseTaskType.ArchiveMessageTask, now, TimeSpan.Zero, true));
            scheduler.Schedule(new Task(Guid.NewGuid(), "hourly", (int)PulseTaskType.CleanLog, now, TimeSpan.FromHours(1), true));
            // Type 999 matches no PulseTaskType, so its run is expected to end with an error.
            scheduler.Schedule(new Task(Guid.NewGuid(), "unknown", 999, now, TimeSpan.Zero, true));
            scheduler.Schedule(new Task(Guid.NewGuid(), "not queued", (int)PulseTaskType.CleanupScheduledTaskRunsTask, now, TimeSpan.Zero, false));
            scheduler.Schedule(new Task(Guid.NewGuid(), "later", (int)PulseTaskType.CleanLog, now.AddHours(1), TimeSpan.Zero, true));

            var kernel = new PulseKernel();
            kernel.Start();
            TestDb.WaitFor(() => db.ExecuteScalar<int>("select count(*) from TaskRuns where Ended is not null") == 4);
            kernel.Stop();

            // QuerySingle throws unless exactly one run joins to the named task, so each error
            // check also proves that task ran once.
            string error(string name) => db.QuerySingle<string>("select Error from TaskRuns r join Tasks t on t.Id = r.TaskId where t.Name = @name", new { name });
            Assert.Contains("Unknown task of type '999'", error("unknown"));
            Assert.Null(error("once"));
            Assert.Null(error("not queued"));
            Assert.Equal(3, db.ExecuteScalar<int>("select count(*) from Tasks where NextRun is null"));
            // The hourly task is due again about an hour after now; comparing against 59 minutes
            // leaves slack around the exact hour.
            Assert.True(db.QuerySingle<DateTime>("select NextRun from Tasks where Name = 'hourly'") > now.AddMinutes(59));
            Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from TaskRuns r join Tasks t on t.Id = r.TaskId where t.Name = 'later'"));
        }
    }
}
