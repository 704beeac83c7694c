// Stand-in for System.ServiceProcess.ServiceBase (the Windows service control manager's side of a
// service). The package's ServiceBase throws PlatformNotSupportedException on Linux, so this one
// plays the service control manager: Run starts each service with the command line's arguments,
// waits for SIGTERM or SIGINT, stops the services and ends the process.
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase : System.ComponentModel.Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        public static void Run(ServiceBase[] services)
        {
            var stopRequested = new ManualResetEventSlim(false);
            Action<PosixSignalContext> stop = context =>
            {
                // Keep the process alive until the services have stopped.
                context.Cancel = true;
                stopRequested.Set();
            };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, stop))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, stop))
            {
                string[] args = Environment.GetCommandLineArgs().Skip(1).ToArray();
                foreach (var service in services)
                {
                    service.OnStart(args);
                }

                stopRequested.Wait();

                int exitCode = 0;
                foreach (var service in services)
                {
                    try
                    {
                        service.OnStop();
                        service.Dispose();
                    }
                    catch (Exception e)
                    {
                        // The process ends anyway, as a service whose stop failed is ended.
                        Console.Error.WriteLine($"{service.ServiceName} failed to stop: {e}");
                        exitCode = 1;
                    }
                }
                Environment.Exit(exitCode);
            }
        }
    }
}
