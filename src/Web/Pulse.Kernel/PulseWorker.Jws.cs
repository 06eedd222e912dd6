using System;
using Neudesic.Scheduling.Data;
using Pulse.Data;

namespace Pulse.Kernel {
    public partial class PulseWorker {
        private bool tryDecodeJws(Task task, TaskRun run, PollingFeedSource source, string jws, out string json) { throw new NotImplementedException(); }
    }
}
