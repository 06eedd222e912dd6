/*
 * Verifies an update from a polled feed source as an HS256-signed compact JWS before its payload
 * is used.
 */
using System;
using System.Diagnostics;
using System.Text;
using Jose;
using Neudesic.Scheduling.Data;
using Pulse.Data;
using Pulse.Diagnostics;

namespace Pulse.Kernel {
    public partial class PulseWorker {
        /// <summary>Verifies a compact JWS with the source's HS256 key and gives its payload.</summary>
        private bool tryDecodeJws(Task task, TaskRun run, PollingFeedSource source, string jws, out string json) {
            try {
                // The key is the UTF-8 bytes of SigningKey. A bad signature or a malformed token
                // is traced as a warning with the source id and gives false with null json.
                json = JWT.Decode(jws, Encoding.UTF8.GetBytes(source.SigningKey), JwsAlgorithm.HS256);
                return true;
            } catch (Exception ex) {
                Diag.Utility.Trace(TraceEventType.Warning, (int)PulseBackgroundEventId.PollingSystemFeeds, task.Id, run.Id, "Update on system feed {0} does not verify: {1}", source.Id, ex.Message);
                json = null;
                return false;
            }
        }
    }
}
