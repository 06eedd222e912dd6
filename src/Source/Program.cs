using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Pulse.Kernel
{
	/// <summary>Applies the schema to the database of src/App.config, starts PulseKernel and stops it on Ctrl+C or SIGTERM.</summary>
	static class Program
	{
		static void Main()
		{
			Backend.Current = new Backend();
			var kernel = new PulseKernel();
			var stop = new ManualResetEventSlim();
			Action<PosixSignalContext> handler = context =>
			{
				context.Cancel = true;
				stop.Set();
			};
			using (PosixSignalRegistration.Create(PosixSignal.SIGINT, handler))
			using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, handler))
			{
				kernel.Start();
				Console.WriteLine("PulseKernel started; Ctrl+C stops it.");
				stop.Wait();
				kernel.Stop();
			}
		}
	}
}
