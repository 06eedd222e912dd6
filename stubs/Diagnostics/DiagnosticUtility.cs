// Stand-in for Neudesic.Diagnostics and Neudesic.Scheduling.Diagnostics (the maker's, not served):
// DiagnosticUtility writes each event, its data and its exception through its TraceSource.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Neudesic.Diagnostics {
    public class DiagnosticUtility {
        readonly TraceSource _source;

        public DiagnosticUtility(TraceSource source) { _source = source; }

        public void Trace(TraceEventType eventType, int id, Exception ex, IDictionary<string, object> data, string format, params object[] args) {
            var message = args == null || args.Length == 0 ? format : string.Format(format, args);
            if (data != null) message += " [" + string.Join(", ", data.Select(x => x.Key + "=" + x.Value)) + "]";
            if (ex != null) message += Environment.NewLine + ex;
            _source.TraceEvent(eventType, id, message);
        }
    }
}

namespace Neudesic.Scheduling.Diagnostics {
    public class NeudesicSchedulingTraceData {
        public Guid? ScheduledTaskId { get; set; }
        public Guid? ScheduledTaskRunId { get; set; }

        public IDictionary<string, object> ToDictionary() {
            return new Dictionary<string, object> { { "ScheduledTaskId", ScheduledTaskId }, { "ScheduledTaskRunId", ScheduledTaskRunId } };
        }
    }
}
