/*
 * Hosts the processor's scheduled jobs. Start starts the scheduler and checks that the configured
 * database opens. Only then does it register four periodic tasks: employee directory sync, mail
 * sending, shift cover processing and the left-employee check. Stop halts the scheduler.
 */
using ISYSLogging;
using System;
using System.Configuration;
using System.Data.SqlClient;
using TaskScheduler;

namespace Processor
{
    class ProcessorService
    {

        /// <summary>
        /// Created in the constructor and shared by Start and Stop, with tasks added only after the
        /// database check passes.
        /// </summary>
        private readonly Scheduler _scheduler;

        public ProcessorService()
        {
            _scheduler = new Scheduler();
        }

        public void Start()
        {
            try
            {
                _scheduler.Start();

                // When the database is unreachable, the scheduler still runs with no tasks and the
                // start message is still logged. Start does not repeat the check.
                if (CheckDatabase())
                {
                    AddTasks();
                }
                else
                {
                    ISYSLog.Info("No Database Connection!");
                }

                ISYSLog.Info("Self Service Processor Started: " + DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm:ss"));
            }
            catch (Exception ex)
            {
                ISYSLog.Exception(ex.Message, "Processor Start", ex);
                // Rethrown after logging so that the host sees the start as failed.
                throw;
            }
        }

        public void Stop()
        {
            _scheduler?.Stop();

            ISYSLog.Info("Self Service Processor Stopped: " + DateTime.UtcNow.ToString("dd/MM/yyyy HH:mm:ss"));
        }

        private void AddTasks()
        {
            // Each setting falls back to its default when it is missing or not an integer. The
            // first three are in seconds, while PeriodEmployeeLeftCheckHours is in hours, so a
            // value of 4 becomes TimeSpan.FromHours(4).
            if (!int.TryParse(ConfigurationManager.AppSettings["PeriodEmpSync"], out int syncPeriod))
            {
                // Default to 1 per minute
                syncPeriod = 60;
            }

            if (!int.TryParse(ConfigurationManager.AppSettings["PeriodSendEmails"], out int emailPeriod))
            {
                // Default to 1 per minute
                emailPeriod = 60;
            }

            if (!int.TryParse(ConfigurationManager.AppSettings["PeriodShiftCover"], out int shiftSwapPeriod))
            {
                // Default to 1 per 5 seconds
                shiftSwapPeriod = 5;
            }

            if (!int.TryParse(ConfigurationManager.AppSettings["PeriodEmployeeLeftCheckHours"], out int empCheckHoursPeriod))
            {
                // Default to 1 per 4 hours
                empCheckHoursPeriod = 4;
            }

            ISYSLog.Debug("Adding SynchroniseEmployees Task");

            // Every task gets the same ten-minute timeout, whether its period is five seconds or
            // four hours.
            AsyncScheduledTask syncEmpAsync =
                new AsyncScheduledTask(
                    ProcessorObjects.UserDirectorySynchronisation.Instance.SynchroniseEmployees,
                    TimeSpan.FromSeconds(syncPeriod))
                {
                    Timeout = TimeSpan.FromMinutes(10)
                };

            _scheduler.AddTask(syncEmpAsync);

            ISYSLog.Debug("Adding SendEmails Task");

            AsyncScheduledTask sendEmailsAsync =
                new AsyncScheduledTask(
                    ProcessorObjects.MessageMailer.Instance.SendEmails,
                    TimeSpan.FromSeconds(emailPeriod))
                {
                    Timeout = TimeSpan.FromMinutes(10)
                };

            _scheduler.AddTask(sendEmailsAsync);

            ISYSLog.Debug("Adding ProcessShiftCover Task");

            AsyncScheduledTask syncShiftCoverCheck =
                new AsyncScheduledTask(
                    ProcessorObjects.ShiftSwapping.Instance.ProcessShiftCover,
                    TimeSpan.FromSeconds(shiftSwapPeriod))
                {
                    Timeout = TimeSpan.FromMinutes(10)
                };

            _scheduler.AddTask(syncShiftCoverCheck);

            ISYSLog.Debug("Adding EmployeeLeftCheck Task");

            AsyncScheduledTask syncEmpLeftCheck =
                 new AsyncScheduledTask(
                     ProcessorObjects.UserDirectorySynchronisation.Instance.CheckLeftEmployees,
                     TimeSpan.FromHours(empCheckHoursPeriod))
                 {
                     Timeout = TimeSpan.FromMinutes(10)
                 };

            _scheduler.AddTask(syncEmpLeftCheck);
        }

        private bool CheckDatabase()
        {
            Console.Write("Database Status: ");

            using (SqlConnection connection = new SqlConnection())
            {
                try
                {
                    // A missing DatabaseConnection entry makes ToString throw a
                    // NullReferenceException, and the catch turns that into false like any failure
                    // to open.
                    string connectionString = ConfigurationManager.ConnectionStrings["DatabaseConnection"].ToString();
                    connection.ConnectionString = connectionString;
                    // The connection is opened and closed only to prove that it works, and nothing
                    // is kept open.
                    connection.Open();
                    connection.Close();

                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine("Connected!");
                    Console.ResetColor();

                    return true;
                }
                catch (Exception ex)
                {
                    ISYSLog.Exception(ex.Message, "Failed to connect to database", ex);
                    return false;
                }
            }
        }
    }
}
