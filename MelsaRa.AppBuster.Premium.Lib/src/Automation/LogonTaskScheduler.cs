/*
 * Creates, queries, starts and deletes one Task Scheduler task through schtasks.exe. The task
 * starts a program for one user at that user's sign-in (or only on request, when the logon
 * trigger is off). The static Read* functions and GrantsUserAccess read a task's XML as
 * "schtasks /Query /XML" prints it; they compare element names without their namespace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace MelsaRa.AppBuster.Premium.Lib.Automation
{
    /// <summary>One logon task, addressed by its name.</summary>
    public sealed class LogonTaskScheduler
    {
        private readonly string _TaskName;

        public LogonTaskScheduler(string taskName)
        {
            _TaskName = taskName ?? throw new ArgumentNullException(nameof(taskName));
        }

        /// <summary>
        /// Creates the task, replacing one of the same name: it starts <paramref name="exe"/> with
        /// <paramref name="arguments"/> as <paramref name="userName"/>, with the highest available
        /// rights when <paramref name="elevated"/>, at that user's sign-in when
        /// <paramref name="startAtSignIn"/>. A known <paramref name="userSid"/> is granted full
        /// access to the task, so the user may change it without administrator rights.
        /// </summary>
        public void Create(string exe, string arguments, string userName, string description, bool elevated,
            bool startAtSignIn, string? userSid)
        {
            string file = Path.Combine(Path.GetTempPath(), "ooapb-task-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                // schtasks reads the XML file as UTF-16, the encoding it writes itself.
                File.WriteAllText(file, TaskXml(exe, arguments, userName, description, elevated, startAtSignIn, userSid),
                    Encoding.Unicode);
                var (exitCode, output) = SchTasks("/Create", "/TN", _TaskName, "/XML", file, "/F");
                if (exitCode != 0)
                {
                    throw new InvalidOperationException("The task '" + _TaskName + "' could not be created: " + output);
                }
            }
            finally
            {
                try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>True when the task exists (and this user may read it).</summary>
        public bool Exists() => QueryXml() != null;

        /// <summary>The task's XML; null when there is no such task.</summary>
        public string? QueryXml()
        {
            var (exitCode, output) = SchTasks("/Query", "/TN", _TaskName, "/XML");
            return exitCode == 0 && !string.IsNullOrWhiteSpace(output) ? output : null;
        }

        /// <summary>Whether the task starts at sign-in; null when there is no such task.</summary>
        public bool? QueryStartsAtSignIn() => QueryXml() is string xml ? ReadStartsAtSignIn(xml) : null;

        /// <summary>The program the task starts; null when there is no such task or it starts none.</summary>
        public string? QueryCommand() => QueryXml() is string xml ? ReadCommand(xml) : null;

        /// <summary>Deletes the task; a task that does not exist is no error.</summary>
        public void Delete()
        {
            var (exitCode, output) = SchTasks("/Delete", "/TN", _TaskName, "/F");
            if (exitCode != 0 && Exists())
            {
                throw new InvalidOperationException("The task '" + _TaskName + "' could not be deleted: " + output);
            }
        }

        /// <summary>Starts the task now.</summary>
        public void Run()
        {
            var (exitCode, output) = SchTasks("/Run", "/TN", _TaskName);
            if (exitCode != 0)
            {
                throw new InvalidOperationException("The task '" + _TaskName + "' could not be started: " + output);
            }
        }

        /// <summary>Names of the tasks in the root folder that start with <paramref name="prefix"/> (any case).</summary>
        public static IReadOnlyList<string> ListTaskNames(string prefix)
        {
            var (exitCode, output) = SchTasks("/Query", "/FO", "CSV", "/NH");
            if (exitCode != 0)
            {
                throw new InvalidOperationException("The tasks could not be listed: " + output);
            }
            var names = new List<string>();
            foreach (var line in output.Split('\n'))
            {
                // Each line starts with the quoted full name, e.g. "\OOAPB Keep Removed Apps (Ada)".
                var trimmed = line.Trim();
                if (!trimmed.StartsWith("\"", StringComparison.Ordinal))
                {
                    continue;
                }
                int close = trimmed.IndexOf('"', 1);
                if (close < 0)
                {
                    continue;
                }
                var fullName = trimmed.Substring(1, close - 1);
                if (fullName.LastIndexOf('\\') > 0)
                {
                    continue;   // in a subfolder
                }
                var name = fullName.TrimStart('\\');
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && !names.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(name);
                }
            }
            return names;
        }

        /// <summary>The principal's run level, "LeastPrivilege" (the default) or "HighestAvailable".</summary>
        public static string ReadRunLevel(string taskXml)
        {
            var runLevel = Elements(taskXml, "Principals", "Principal", "RunLevel").FirstOrDefault()?.Value.Trim();
            return string.IsNullOrEmpty(runLevel) ? "LeastPrivilege" : runLevel;
        }

        /// <summary>True when the task has a logon trigger that is not disabled.</summary>
        public static bool ReadStartsAtSignIn(string taskXml) =>
            Elements(taskXml, "Triggers", "LogonTrigger").Any(t =>
                !string.Equals(Child(t, "Enabled")?.Value.Trim(), "false", StringComparison.OrdinalIgnoreCase));

        /// <summary>The program of the task's first Exec action, without its arguments; null when there is none.</summary>
        public static string? ReadCommand(string taskXml)
        {
            var command = Elements(taskXml, "Actions", "Exec", "Command").FirstOrDefault()?.Value.Trim();
            return string.IsNullOrEmpty(command) ? null : command;
        }

        /// <summary>
        /// True when the task's security descriptor allows <paramref name="userSid"/> to change the
        /// task: an allow entry for that SID with full, all or write rights.
        /// </summary>
        public static bool GrantsUserAccess(string taskXml, string userSid)
        {
            var sddl = Elements(taskXml, "RegistrationInfo", "SecurityDescriptor").FirstOrDefault()?.Value;
            if (string.IsNullOrWhiteSpace(sddl))
            {
                return false;
            }
            // SDDL entries look like (A;;FA;;;S-1-5-21-…): type;flags;rights;object;inherited object;SID.
            foreach (var ace in sddl.Split('(').Skip(1))
            {
                var fields = ace.TrimEnd(')', ' ').Split(';');
                if (fields.Length < 6 || !string.Equals(fields[0], "A", StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(fields[5].TrimEnd(')'), userSid, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var rights = fields[2].ToUpperInvariant();
                if (rights.Contains("FA") || rights.Contains("GA") || rights.Contains("GW") || rights.Contains("FW"))
                {
                    return true;
                }
            }
            return false;
        }

        private static string TaskXml(string exe, string arguments, string userName, string description, bool elevated,
            bool startAtSignIn, string? userSid)
        {
            string user = SecurityElement.Escape(string.IsNullOrEmpty(userSid) ? userName : userSid) ?? string.Empty;
            // Administrators and SYSTEM keep full access; the user gets full access when the SID is known.
            string securityDescriptor = string.IsNullOrEmpty(userSid)
                ? string.Empty
                : "    <SecurityDescriptor>D:(A;;FA;;;BA)(A;;FA;;;SY)(A;;FA;;;" + SecurityElement.Escape(userSid) + ")</SecurityDescriptor>\n";
            return "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n"
                + "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n"
                + "  <RegistrationInfo>\n"
                + "    <Description>" + SecurityElement.Escape(description) + "</Description>\n"
                + securityDescriptor
                + "  </RegistrationInfo>\n"
                + "  <Triggers>\n"
                + "    <LogonTrigger>\n"
                + "      <Enabled>" + (startAtSignIn ? "true" : "false") + "</Enabled>\n"
                + "      <UserId>" + SecurityElement.Escape(userName) + "</UserId>\n"
                + "    </LogonTrigger>\n"
                + "  </Triggers>\n"
                + "  <Principals>\n"
                + "    <Principal id=\"Author\">\n"
                + "      <UserId>" + user + "</UserId>\n"
                + "      <LogonType>InteractiveToken</LogonType>\n"
                + "      <RunLevel>" + (elevated ? "HighestAvailable" : "LeastPrivilege") + "</RunLevel>\n"
                + "    </Principal>\n"
                + "  </Principals>\n"
                + "  <Settings>\n"
                + "    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n"
                + "    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n"
                + "    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n"
                + "    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\n"
                + "    <Enabled>true</Enabled>\n"
                + "  </Settings>\n"
                + "  <Actions Context=\"Author\">\n"
                + "    <Exec>\n"
                + "      <Command>" + SecurityElement.Escape(exe) + "</Command>\n"
                + "      <Arguments>" + SecurityElement.Escape(arguments) + "</Arguments>\n"
                + "    </Exec>\n"
                + "  </Actions>\n"
                + "</Task>\n";
        }

        // The elements below the root along the path of local names.
        private static IEnumerable<XElement> Elements(string taskXml, params string[] path)
        {
            IEnumerable<XElement> current = new[] { XDocument.Parse(taskXml).Root! };
            foreach (var name in path)
            {
                current = current.SelectMany(e => e.Elements().Where(c => c.Name.LocalName == name)).ToList();
            }
            return current;
        }

        private static XElement? Child(XElement element, string name) =>
            element.Elements().FirstOrDefault(c => c.Name.LocalName == name);

        private static (int ExitCode, string Output) SchTasks(params string[] arguments)
        {
            var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }
            using var process = Process.Start(info) ?? throw new InvalidOperationException("schtasks.exe did not start.");
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, process.ExitCode == 0 ? output : (error.Result + output).Trim());
        }
    }
}
