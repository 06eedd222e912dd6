// Stand-in for the Neudesic.Kernel framework (the maker's, not served): a host that starts and stops its
// processes, and starts again, after RestartDelay milliseconds, a process that has crashed.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Neudesic.Kernel {
    public class KernelHost {
        bool _running;

        public List<KernelProcess> Processes { get; } = new List<KernelProcess>();

        public int RestartDelay { get; set; }

        public void Start() { OnStart(); }

        public void Stop() { OnStop(); }

        protected virtual void OnStart() {
            lock (this) _running = true;
            foreach (var process in Processes) {
                process.Host = this;
                process.Start();
            }
        }

        protected virtual void OnStop() {
            lock (this) _running = false;
            foreach (var process in Processes) process.Stop();
        }

        internal void Restart(KernelProcess process) {
            Task.Delay(RestartDelay).ContinueWith(t => { lock (this) if (_running) process.Start(); });
        }
    }

    public abstract class KernelProcess {
        internal KernelHost Host;

        internal void Start() { OnStart(); }

        internal void Stop() { OnStop(); }

        protected virtual void OnStart() { }

        protected virtual void OnStop() { }

        protected virtual void OnCrashing() { }

        protected virtual void OnCrashed() { }

        protected void Crash() {
            OnCrashing();
            OnCrashed();
            Host?.Restart(this);
        }
    }
}
