// Stand-in for System.ServiceProcess.ServiceBase: the Windows service control manager is the host of
// the server and satellite services and can't be had here (the real class throws off Windows). It runs
// the service in this process: Run calls OnStart, waits for the process to be told to end (Ctrl+C or
// SIGTERM) and calls OnStop. Only the members the server (073) and satellite (088) call.
using System.ComponentModel;
using System.Threading;

namespace System.ServiceProcess
{
    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnShutdown()
        {
        }

        /// <summary>No service control manager waits on this host: nothing to extend.</summary>
        public void RequestAdditionalTime(int milliseconds)
        {
        }

        public static void Run(ServiceBase service)
        {
            using (ManualResetEventSlim stop = new ManualResetEventSlim())
            {
                ConsoleCancelEventHandler cancel = (s, e) => { e.Cancel = true; stop.Set(); };
                EventHandler exit = (s, e) => stop.Set();
                Console.CancelKeyPress += cancel;
                AppDomain.CurrentDomain.ProcessExit += exit;
                string[] args = Environment.GetCommandLineArgs();
                service.OnStart(args.Length > 1 ? args[1..] : Array.Empty<string>());
                stop.Wait();
                service.OnStop();
                Console.CancelKeyPress -= cancel;
                AppDomain.CurrentDomain.ProcessExit -= exit;
            }
        }
    }
}
