// Stand-in for Neudesic.Scheduling (the maker's, not served): tasks and their runs in the database that the
// host's first connection opens (tables Tasks and TaskRuns, which the host's schema creates), the queue of runs
// in the database of its second; workers take runs off the queue, or run the due tasks that are not queued.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Dapper;
using Neudesic.Scheduling.Data;
using Newtonsoft.Json;

namespace Neudesic.Scheduling.Data {
    public class Task {
        public Task() { }

        public Task(Guid id, string name, int taskType, DateTime nextRun, TimeSpan interval, bool queued) {
            Id = id; Name = name; TaskType = taskType; NextRun = nextRun; Interval = interval; Queued = queued;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        public int TaskType { get; set; }
        public DateTime? NextRun { get; set; }
        public TimeSpan Interval { get; set; }
        public bool Queued { get; set; }
        public Dictionary<string, Guid> ExtensionIds { get; set; } = new Dictionary<string, Guid>();
    }

    public class TaskRun {
        public Guid Id { get; set; }
    }
}

namespace Neudesic.Scheduling {
    public class Scheduler {
        readonly Func<IDbConnection> _tasks, _queue;

        static Scheduler() { SqlMapper.AddTypeHandler(new ExtensionIdsHandler()); }

        public Scheduler(Func<IDbConnection> tasks, Func<IDbConnection> queue) {
            _tasks = tasks;
            _queue = queue;
            using (var db = _queue()) db.Execute("create table if not exists Queue (RunId text primary key)");
        }

        public void Schedule(Task task) {
            using (var db = _tasks()) db.Execute("insert into Tasks (Id, Name, TaskType, NextRun, Interval, Queued, ExtensionIds) values (@Id, @Name, @TaskType, @NextRun, @Interval, @Queued, @ExtensionIds)", task);
        }

        public void ScheduleTasks() {
            foreach (var task in DueTasks(true)) {
                var run = NewRun(task);
                using (var db = _queue()) db.Execute("insert into Queue (RunId) values (@Id)", run);
            }
        }

        public void CleanupScheduledTaskRuns(DateTime deleteBefore) {
            using (var db = _tasks()) db.Execute("delete from TaskRuns where Started < @deleteBefore", new { deleteBefore });
        }

        internal List<Task> DueTasks(bool queued) {
            using (var db = _tasks()) return db.Query<Task>("select * from Tasks where Queued = @queued and NextRun <= @now", new { queued, now = DateTime.UtcNow }).ToList();
        }

        /// <summary>Records a run of the task and moves its next run on by its interval: one of interval zero runs once.</summary>
        internal TaskRun NewRun(Task task) {
            var run = new TaskRun { Id = Guid.NewGuid() };
            var now = DateTime.UtcNow;
            using (var db = _tasks()) {
                db.Execute("insert into TaskRuns (Id, TaskId, Started) values (@Id, @TaskId, @now)", new { run.Id, TaskId = task.Id, now });
                db.Execute("update Tasks set NextRun = @next where Id = @Id", new { task.Id, next = task.Interval == TimeSpan.Zero ? (DateTime?)null : now + task.Interval });
            }
            return run;
        }

        /// <summary>Takes the next run off the queue, deleting it there so that no other worker gets it.</summary>
        internal (Task, TaskRun)? TakeRun() {
            string id;
            using (var db = _queue()) id = db.QueryFirstOrDefault<string>("delete from Queue where RunId = (select RunId from Queue limit 1) returning RunId");
            if (id == null) return null;
            using (var db = _tasks()) return (db.QuerySingle<Task>("select t.* from Tasks t join TaskRuns r on r.TaskId = t.Id where r.Id = @id", new { id }), new TaskRun { Id = Guid.Parse(id) });
        }

        internal void EndRun(TaskRun run, string error) {
            using (var db = _tasks()) db.Execute("update TaskRuns set Ended = @now, Error = @error where Id = @Id", new { run.Id, now = DateTime.UtcNow, error });
        }

        class ExtensionIdsHandler : SqlMapper.TypeHandler<Dictionary<string, Guid>> {
            public override Dictionary<string, Guid> Parse(object value) { return JsonConvert.DeserializeObject<Dictionary<string, Guid>>((string)value); }

            public override void SetValue(IDbDataParameter parameter, Dictionary<string, Guid> value) { parameter.Value = JsonConvert.SerializeObject(value); }
        }
    }

    public abstract class Worker {
        readonly Scheduler _scheduler;
        readonly int _maxRequests;

        protected Worker(Scheduler scheduler, string queueName, int maxRequests) {
            _scheduler = scheduler;
            _maxRequests = maxRequests;
        }

        public abstract void ExecuteTask(Task task, TaskRun run);

        /// <summary>Takes up to maxRequests runs off the queue at a time and runs them, until cancelled.</summary>
        public void ExecuteQueuedTasks(CancellationToken ct) {
            while (!ct.IsCancellationRequested) {
                var runs = Enumerable.Range(0, _maxRequests).Select(i => _scheduler.TakeRun()).TakeWhile(x => x != null).ToList();
                runs.ForEach(x => execute(x.Value.Item1, x.Value.Item2));
                if (runs.Count == 0) ct.WaitHandle.WaitOne(1000);
            }
        }

        /// <summary>Runs the due tasks that are not queued, until cancelled.</summary>
        public void ExecuteNonQueuedTasks(CancellationToken ct) {
            while (!ct.IsCancellationRequested) {
                foreach (var task in _scheduler.DueTasks(false)) execute(task, _scheduler.NewRun(task));
                ct.WaitHandle.WaitOne(1000);
            }
        }

        void execute(Task task, TaskRun run) {
            string error = null;
            try {
                ExecuteTask(task, run);
            } catch (Exception ex) {
                error = ex.ToString();
            }
            _scheduler.EndRun(run, error);
        }
    }
}
