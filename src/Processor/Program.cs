/*
 * Runs ProcessorService as a Windows service through Topshelf, tying its Start and Stop to the
 * host, and logs any unhandled exception that reaches the application domain.
 */
using ISYSLogging;
using System;
using Topshelf;

namespace Processor
{
    class Program
    {
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            HostFactory.Run(x =>
            {
                x.Service<ProcessorService>(s =>
                {
                    s.ConstructUsing(name => new ProcessorService());
                    s.WhenStarted(p => p.Start());
                    s.WhenStopped(p => p.Stop());
                });

                x.RunAsLocalSystem();
                x.StartAutomatically();

                // After a crash the service is restarted at once, up to three times, and the
                // failure count resets after one day.
                x.EnableServiceRecovery(r =>
                {
                    r.RestartService(0);
                    r.RestartService(0);
                    r.RestartService(0);
                    r.OnCrashOnly();
                    r.SetResetPeriod(1);
                });

                x.SetDescription("Self Service Processor");
                x.SetServiceName("SelfServiceProcessor");
            });
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            ISYSLog.Exception(ex.Message, "Unhandled Exception", ex);
        }
    }
}
