/*
 * Shared base for the processor tests: its static constructor runs once before the first test and
 * brings up the database and the mail listener, while its instance constructor resets state before
 * each test. Sql, Rows and WaitFor let tests seed rows, read them back as strings and poll for the
 * effects of background jobs. Parallel runs are turned off because every test uses the same
 * database, ports and mail list.
 */
using iTimeBusinessLayer;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Processor.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a fresh database with Schema.sql, and an SMTP listener that records
    /// each mail and refuses recipients named refused@, where testhost.dll.config points. Each test starts on empty tables.
    /// </summary>
    public abstract class ProcessorTest
    {
        /// <summary>
        /// Filled by the listener thread under a lock on the list itself; each entry is one SMTP
        /// session's command lines plus its data, up to the end of the DATA block.
        /// </summary>
        protected static readonly List<string> Mails = new List<string>();

        static ProcessorTest()
        {
            // A new file name under the temp folder on each run, so no rows survive from an
            // earlier run.
            SqlServer.Program.Start(new[] { Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"), "Schema.sql" }, 14331);
            TcpListener smtp = new TcpListener(IPAddress.Loopback, 12525);
            smtp.Start();
            // A background thread does not keep the test process alive; connections are served one
            // at a time, and an IOException from a dropped connection is ignored so the loop goes
            // on accepting.
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        Receive(smtp.AcceptTcpClient());
                    }
                    catch (IOException) { }
                }
            }) { IsBackground = true }.Start();
        }

        protected ProcessorTest()
        {
            Sql("DELETE FROM Department; DELETE FROM SubDepartment; DELETE FROM Employee; DELETE FROM SS_Message; DELETE FROM Shift; DELETE FROM ShiftSwapRequest");
            lock (Mails) Mails.Clear();
        }

        protected static void Sql(string sql, params object[] values) => Database.Execute(sql, values);

        /// <summary>
        /// Each row as its values joined by |.
        /// </summary>
        protected static List<string> Rows(string sql, params object[] values)
        {
            // A NULL column becomes an empty string, so a pending request with no result reads as
            // "P|".
            return Database.Query(sql, reader => string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i])), values);
        }

        protected static void WaitFor(Func<bool> condition)
        {
            // The condition is checked before any sleep, then every 100 ms, and the test fails
            // once 30 seconds have passed.
            for (Stopwatch watch = Stopwatch.StartNew(); !condition(); Thread.Sleep(100))
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Timed out");
            }
        }

        private static void Receive(TcpClient client)
        {
            using (client)
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                writer.WriteLine("220 test");
                string line, mail = "";
                while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                {
                    mail += line + "\n";
                    if (line == "DATA")
                    {
                        writer.WriteLine("354 go on");
                        while ((line = reader.ReadLine()) != ".") mail += line + "\n";
                        lock (Mails) Mails.Add(mail);
                    }
                    // After a DATA block, line holds the closing dot, so the message is
                    // acknowledged with 250; a RCPT to a refused@ address gets 550.
                    writer.WriteLine(line.StartsWith("RCPT TO:<refused@") ? "550 mailbox unavailable" : "250 OK");
                }
                writer.WriteLine("221 bye");
            }
        }
    }
}
