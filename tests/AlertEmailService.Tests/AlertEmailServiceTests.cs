/*
 * Integration tests that reset a MySQL database with projects, milestones and students, drive the
 * service's start and timer handlers directly, and check the messages written to the EmailLog
 * event log. One more test runs the built assembly under mono-service and sends Unix signals,
 * checking that pause, continue and stop each log their message.
 */
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using MySqlConnector;
using Xunit;

namespace AlertEmailService.Tests
{
    public class AlertEmailServiceTests
    {
        /// <summary>
        /// Calls OnStart and the timer handler directly with null arguments, with no real timer or
        /// host.
        /// </summary>
        private class TestService : AlertEmailService
        {
            public void Start() { OnStart(null); }
            public void Tick() { scheduleTimer_Elapsed(null, null); }
        }

        /// <summary>
        /// Reads every message in the EmailLog event log in order; callers take the count first so
        /// they can skip older entries.
        /// </summary>
        private static string[] Log()
        {
            return new EventLog("EmailLog").Entries.Cast<EventLogEntry>().Select(e => e.Message).ToArray();
        }

        // project 1 has a milestone due within a day, project 2 one in three days
        private static TestService Started(string students)
        {
            using (MySqlConnection connection = new MySqlConnection(
                ConfigurationManager.ConnectionStrings["CustomerDBConnectionString"].ConnectionString))
            {
                connection.Open();
                // Clears the tables before inserting new rows; students is appended raw as the
                // VALUES list, so it must be whole tuples of project id, name and email.
                new MySqlCommand("DELETE FROM MILESTONES; DELETE FROM STUDENTS; DELETE FROM PROJECTS; " +
                                 "INSERT INTO PROJECTS VALUES (1, 'Smart Campus'), (2, 'Library App'); " +
                                 "INSERT INTO MILESTONES VALUES (1, 1, 'Design report', NOW() + INTERVAL 2 HOUR), " +
                                 "(2, 2, 'Final demo', NOW() + INTERVAL 3 DAY); " +
                                 "INSERT INTO STUDENTS (PROJECT_ID, FULL_NAME, EMAIL) VALUES " + students,
                                 connection).ExecuteNonQuery();
            }
            TestService service = new TestService();
            service.Start();
            return service;
        }

        private static string[] Tick(TestService service)
        {
            int before = Log().Length;
            service.Tick();
            // Keeps only entries written during this tick that start with "Message Sent", sorted
            // so the order of sending doesn't matter.
            return Log().Skip(before).Where(m => m.StartsWith("Message Sent")).OrderBy(m => m).ToArray();
        }

        [Fact]
        public void FirstTickMailsEachStudentOfAMilestoneDueWithinADayAndASecondTickThatDayNone()
        {
            TestService service = Started("(1, 'Ann Lee', 'ann@students.example'), " +
                                          "(1, 'Bob Tran', 'bob@students.example'), " +
                                          "(2, 'Cat Diaz', 'cat@students.example')");
            Assert.Equal(new[] { "Message Sent SUCCESS to - ann@students.example - Ann Lee",
                                 "Message Sent SUCCESS to - bob@students.example - Bob Tran" }, Tick(service));
            // A second tick right after the first must send nothing.
            Assert.Empty(Tick(service));
        }

        [Fact]
        public void AnAddressThatIsNotAnAddressLogsFailed()
        {
            TestService service = Started("(1, 'Dan Roe', 'not an address')");
            // An invalid address is expected to log a FAILED entry, not to stop the tick.
            Assert.Equal(new[] { "Message Sent FAILED to - not an address - Dan Roe" }, Tick(service));
        }

        private static bool Logged(string message, int before)
        {
            // Polls up to 100 times at 100 ms, about ten seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    if (Log().Skip(before).Contains(message))
                    {
                        return true;
                    }
                }
                catch (System.SystemException) { } // an entry mono-service is still writing
                Thread.Sleep(100);
            }
            return false;
        }

        [Fact]
        public void PauseAndContinueReachTheServiceUnderMonoService()
        {
            int before = Log().Length;
            string exe = typeof(AlertEmailService).Assembly.Location;
            // The lock file path is built from the assembly path, and host.Id is then used to read
            // the process status and to target the signals.
            Process host = Process.Start("mono-service", "--no-daemon -l:" + exe + ".lock " + exe);
            Assert.True(Logged("Started", before));
            // mono-service catches signals only after OnStart, USR2 (0x800) last
            while (!System.IO.File.ReadLines("/proc/" + host.Id + "/status").Any(l => l.StartsWith("SigCgt") &&
                   (System.Convert.ToInt64(l.Substring(8), 16) & 0x800) != 0))
            {
                // Substring(8) drops the "SigCgt:" label and tab, leaving the hex mask of caught
                // signals.
                Thread.Sleep(100);
            }
            // Each signal's message must appear before the next is sent: USR1 then Paused, USR2
            // then Continuing, TERM then Stopped.
            foreach (string[] step in new[] { new[] { "USR1", "Paused" }, new[] { "USR2", "Continuing" },
                                              new[] { "TERM", "Stopped" } })
            {
                Process.Start("kill", "-" + step[0] + " " + host.Id).WaitForExit();
                Assert.True(Logged(step[1], before));
            }
            // TERM ends the host; waiting keeps it from outliving the test.
            host.WaitForExit();
        }
    }
}
