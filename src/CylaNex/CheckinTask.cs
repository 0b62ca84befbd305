/*
 * Registers two Windows Task Scheduler tasks that rerun this executable with a command-line
 * switch: one daily with --checkin and one every 15 minutes with --poll. Ensure builds the trigger
 * XML for each task and hands it to Register, which wraps it in a full task definition, writes it
 * to a temp file in UTF-16 and runs schtasks /Create /F. Because of /F, calling Ensure again
 * replaces the tasks instead of duplicating them. Remove deletes both tasks by the same names.
 * Every failure is swallowed, so neither method reports whether the tasks exist.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace CylaNex
{
    /// <summary>
    /// Ensures the OS-level scheduled tasks exist:
    ///  - "NumProof Daily Check-in" — once a day, runs the Control Panel exe
    ///    with --checkin.
    ///  - "NumProof Location Poll" — every 15 min, runs with --poll so the seat's
    ///    online state is kept fresh while the computer is on.
    ///
    /// Both tasks set StartWhenAvailable, so if the PC was off or asleep at the
    /// scheduled time, the task runs shortly after it is available again.
    /// </summary>
    internal static class CheckinTask
    {
        /// <summary>
        /// schtasks uses these names as the keys for create, replace and delete, so changing one
        /// leaves the old task registered under its former name.
        /// </summary>
        private const string TaskName     = "NumProof Daily Check-in";
        private const string PollTaskName = "NumProof Location Poll";

        public static void Ensure()
        {
            // The tasks point at the current executable path, so an install that has moved needs
            // Ensure to run again.
            string exe = Application.ExecutablePath;
            // The boundary carries no time-zone suffix, so the task fires at 13:00 local time each
            // day.
            string dailyTriggers =
                  "    <CalendarTrigger><StartBoundary>2024-01-01T13:00:00</StartBoundary><Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger>\r\n";
            Register(TaskName, "Daily location and licence check-in for NumProof.",
                     dailyTriggers, exe, "--checkin", "numproof_checkin_task.xml");

            // Every 15 min, repeated over each day.
            string pollTriggers =
                  "    <CalendarTrigger><StartBoundary>2024-01-01T00:05:00</StartBoundary><Enabled>true</Enabled>"
                + "<Repetition><Interval>PT15M</Interval><Duration>P1D</Duration><StopAtDurationEnd>false</StopAtDurationEnd></Repetition>"
                + "<ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger>\r\n";
            // The poll trigger starts at 00:05 and repeats every 15 minutes across the day, about
            // 96 runs in all. StopAtDurationEnd false lets a run in progress finish.
            Register(PollTaskName, "Light online heartbeat for NumProof (keeps the seat shown as online).",
                     pollTriggers, exe, "--poll", "numproof_poll_task.xml");
        }

        private static void Register(string taskName, string description, string triggersXml,
                                     string exe, string arguments, string tmpName)
        {
            string xmlPath = null;
            try
            {
                // The UTF-16 declaration matches the Encoding.Unicode used to write the file, and
                // the two must agree. InteractiveToken with LeastPrivilege runs the task as the
                // logged-on user without elevation. IgnoreNew skips a start while a run is still
                // going, and ExecutionTimeLimit stops any run after 5 minutes. The description,
                // executable and arguments are XML-escaped, while triggersXml is inserted as raw
                // markup.
                string xml =
                    "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
                    "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
                    "  <RegistrationInfo><Description>" + System.Security.SecurityElement.Escape(description) + "</Description></RegistrationInfo>\r\n" +
                    "  <Triggers>\r\n" + triggersXml + "  </Triggers>\r\n" +
                    "  <Principals><Principal id=\"Author\"><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>\r\n" +
                    "  <Settings>\r\n" +
                    "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n" +
                    "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
                    "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
                    "    <StartWhenAvailable>true</StartWhenAvailable>\r\n" +
                    "    <ExecutionTimeLimit>PT5M</ExecutionTimeLimit>\r\n" +
                    "    <Enabled>true</Enabled>\r\n" +
                    "  </Settings>\r\n" +
                    "  <Actions Context=\"Author\"><Exec><Command>" +
                    System.Security.SecurityElement.Escape(exe) + "</Command><Arguments>" +
                    System.Security.SecurityElement.Escape(arguments) + "</Arguments></Exec></Actions>\r\n" +
                    "</Task>";

                // Each task has its own fixed temp file name, and the finally block deletes the
                // file whether or not registration worked.
                xmlPath = Path.Combine(Path.GetTempPath(), tmpName);
                File.WriteAllText(xmlPath, xml, Encoding.Unicode);

                // The task name is quoted but not escaped, so it must not contain a double quote.
                ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe",
                    "/Create /F /TN \"" + taskName + "\" /XML \"" + xmlPath + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                };
                // Waits at most 8 seconds; the exit code is not read.
                using (Process p = Process.Start(psi)) { if (p != null) p.WaitForExit(8000); }
            }
            catch { }
            finally { try { if (xmlPath != null) File.Delete(xmlPath); } catch { } }
        }

        public static void Remove()
        {
            // Each deletion is attempted on its own, so a missing first task does not stop removal
            // of the second.
            foreach (string taskName in new string[]{ TaskName, PollTaskName })
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", "/Delete /F /TN \"" + taskName + "\"")
                    {
                        UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden
                    };
                    using (Process p = Process.Start(psi)) { if (p != null) p.WaitForExit(8000); }
                }
                catch { }
            }
        }
    }
}
