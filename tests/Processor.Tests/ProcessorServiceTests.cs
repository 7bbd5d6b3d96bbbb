/*
 * Tests ProcessorService as a whole: started jobs change the database until Stop, an out-of-range
 * schedule setting makes Start throw, and an unreachable database makes Start log and add no task.
 * Configuration is read-only once loaded, so two tests clear its non-public read-only flag through
 * reflection, change a value and restore it in a finally block.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Reflection;
using Xunit;

namespace Processor.Tests
{
    public class ProcessorServiceTests : ProcessorTest
    {
        [Fact]
        public void StartRunsTheScheduledJobsUntilStopped()
        {
            DateTime day = DateTime.Today.AddDays(3);
            // Employee 1 left yesterday and is licensed, so the left check and the directory sync
            // should take it to 'N'; employee 2 has no left date and keeps 'Y'. The approved
            // request with no recipient date hands employee 2's shift to clock number 3.
            Sql("INSERT INTO Employee (EMP_ClockNumber, EMP_Email, EMP_Left_Date, EMP_SS_Employee, EMP_SS_DirectoryIdentifier, EMP_SS_Synced) VALUES (1, 'left@itime.example', @p0, 'Y', 'left', 'Y'), (2, 'stays@itime.example', NULL, 'Y', 'stays', 'Y')", DateTime.UtcNow.AddDays(-1));
            Sql("INSERT INTO Shift (SHF_ClockNumber, SHF_Date) VALUES (2, @p0)", day);
            Sql("INSERT INTO ShiftSwapRequest (SWR_Requester_ClockNumber, SWR_Requester_Date, SWR_Recipient_ClockNumber, SWR_Status) VALUES (2, @p0, 3, 'A')", day);

            ProcessorService service = new ProcessorService();
            service.Start();
            try
            {
                // Both conditions must hold before Stop, because they come from different
                // scheduled jobs; WaitFor fails the test after 30 seconds.
                WaitFor(() => Rows("SELECT EMP_SS_Employee FROM Employee ORDER BY EMP_ClockNumber")[0] == "N" && Rows("SELECT SWR_Status FROM ShiftSwapRequest")[0] == "C");
            }
            finally
            {
                service.Stop();
            }

            Assert.Equal(new[] { "1|N", "2|Y" }, Rows("SELECT EMP_ClockNumber, EMP_SS_Employee FROM Employee ORDER BY EMP_ClockNumber"));
            Assert.Equal(new[] { "3" }, Rows("SELECT SHF_ClockNumber FROM Shift"));
        }

        [Fact]
        public void StartFailsWhenATaskCannotBeScheduled()
        {
            NameValueCollection settings = ConfigurationManager.AppSettings;
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            string period = settings["PeriodEmployeeLeftCheckHours"];
            settings["PeriodEmployeeLeftCheckHours"] = "1000000000";
            ProcessorService service = new ProcessorService();
            try
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => service.Start());
            }
            finally
            {
                // Stop runs even though Start threw, so anything already scheduled is halted
                // before the setting is restored for later tests.
                service.Stop();
                settings["PeriodEmployeeLeftCheckHours"] = period;
            }
        }

        [Fact]
        public void StartWithoutADatabaseSchedulesNothing()
        {
            ConnectionStringSettings setting = ConfigurationManager.ConnectionStrings["DatabaseConnection"];
            string connectionString = setting.ConnectionString;
            typeof(ConfigurationElement).GetField("_readOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(setting, false);
            // Port 1 on the loopback address with a 2 second connect timeout makes the connection
            // fail quickly.
            setting.ConnectionString = "Server=127.0.0.1,1;User Id=processor;Password=processor;Encrypt=false;Connect Timeout=2";
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            // The logging writes to the console, so console output is captured here to check which
            // messages appear.
            Console.SetOut(log);
            try
            {
                new ProcessorService().Start();
            }
            finally
            {
                Console.SetOut(console);
                setting.ConnectionString = connectionString;
            }

            Assert.Contains("No Database Connection!", log.ToString());
            // No line containing "Adding" means no task was handed to the scheduler.
            Assert.DoesNotContain("Adding", log.ToString());
        }
    }
}
