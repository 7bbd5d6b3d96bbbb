// Stand-in for Topshelf: runs the configured service in the console. It constructs the service,
// starts it, waits for Ctrl+C or SIGTERM and stops it. Install, run-as and recovery settings belong
// to the Windows service manager, which isn't here: they are taken, not acted on.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>
        /// Takes no command-line arguments and returns nothing, unlike Topshelf, whose Run parses
        /// commands such as install and returns a TopshelfExitCode.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            HostConfigurator host = new HostConfigurator();
            configure(host);
            host.Run();
        }
    }

    public class HostConfigurator
    {
        private Action<WaitHandle> _run;

        private string _serviceName;

        public void Service<T>(Action<ServiceConfigurator<T>> configure)
        {
            ServiceConfigurator<T> service = new ServiceConfigurator<T>();
            configure(service);
            _run = stopped =>
            {
                T instance = service.Factory(_serviceName);
                service.Started(instance);
                Console.WriteLine($"The {_serviceName} service is now running, press Control+C to exit.");
                stopped.WaitOne();
                service.Stopped(instance);
            };
        }

        public void RunAsLocalSystem() { }

        public void StartAutomatically() { }

        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) => configure(new ServiceRecoveryConfigurator());

        public void SetDescription(string description) { }

        public void SetServiceName(string name) => _serviceName = name;

        internal void Run()
        {
            ManualResetEvent stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, x => { x.Cancel = true; stopped.Set(); }))
            {
                _run(stopped);
            }
        }
    }

    public class ServiceConfigurator<T>
    {
        internal Func<string, T> Factory { get; private set; }

        internal Action<T> Started { get; private set; }

        internal Action<T> Stopped { get; private set; }

        public void ConstructUsing(Func<string, T> factory) => Factory = factory;

        public void WhenStarted(Action<T> start) => Started = start;

        public void WhenStopped(Action<T> stop) => Stopped = stop;
    }

    public class ServiceRecoveryConfigurator
    {
        public void RestartService(int delayInMinutes) { }

        public void OnCrashOnly() { }

        public void SetResetPeriod(int days) { }
    }
}
