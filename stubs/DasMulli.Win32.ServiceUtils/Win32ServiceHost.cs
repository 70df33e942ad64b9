// Stand-in for DasMulli.Win32.ServiceUtils.Win32ServiceHost: runs an IWin32Service under the Windows service manager.
using System;
using System.Threading;

namespace DasMulli.Win32.ServiceUtils
{
    /// <summary>
    /// Runs the service in this process, without the Windows service control manager: the service is
    /// started with the process's arguments and runs until it reports that it stopped or the process
    /// is asked to end (Ctrl+C or process exit), when it is stopped.
    /// </summary>
    public class Win32ServiceHost
    {
        private readonly IWin32Service service;

        public Win32ServiceHost(IWin32Service service)
        {
            this.service = service ?? throw new ArgumentNullException(nameof(service));
        }

        /// <summary>
        /// Returns the exit code: 0 when the service ran and stopped.
        /// </summary>
        public int Run()
        {
            using var ended = new ManualResetEventSlim();
            bool stoppedByItself = false;

            ConsoleCancelEventHandler onCancel = (o, e) => { e.Cancel = true; ended.Set(); };
            EventHandler onExit = (o, e) => ended.Set();
            Console.CancelKeyPress += onCancel;
            AppDomain.CurrentDomain.ProcessExit += onExit;
            try
            {
                string[] args = Environment.GetCommandLineArgs();
                service.Start(args.Length > 0 ? args[1..] : args, () =>
                {
                    stoppedByItself = true;
                    ended.Set();
                });
                ended.Wait();
                if (!stoppedByItself)
                    service.Stop();
            }
            finally
            {
                Console.CancelKeyPress -= onCancel;
                AppDomain.CurrentDomain.ProcessExit -= onExit;
            }

            return 0;
        }
    }
}
