// Stand-in for the maker's library MelsaRa.Shared.Lib.Base (logging): a plain log that appends lines to a file.
using System.Globalization;
using System.IO;
using Logging_ = MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.Shared.Lib.Base.Logging;

/// <summary>The settings a program gives about its log.</summary>
public interface ILogSettings
{
    bool LogEnabled { get; set; }
    bool HasDiagnosticLog { get; }
    bool DiagnosticLogEnabled { get; set; }
    string? DiagnosticLogLocation { get; }
}

/// <summary>Writes dated lines with their level to one log file.</summary>
public class Log
{
    private readonly object _Lock = new();

    public Log(string fileName)
    {
        FileName = fileName;
    }

    public string FileName { get; }

    public void Debug(string message, params object[] args) => Write("DEBUG", message, args);
    public void Info(string message, params object[] args) => Write("INFO", message, args);
    public void Warning(string message, params object[] args) => Write("WARN", message, args);
    public void Error(string message, params object[] args) => Write("ERROR", message, args);
    public void Error(Exception exception, string message, params object[] args) =>
        Write("ERROR", message + Environment.NewLine + exception, args);

    private void Write(string level, string message, object[] args)
    {
        string text = message ?? string.Empty;
        if (args != null && args.Length > 0)
        {
            try
            {
                text = string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                // A message with braces of its own and extra values: keep both readable.
                text = text + " " + string.Join(" ", args);
            }
        }

        string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}",
            DateTime.Now, level, text, Environment.NewLine);
        lock (_Lock)
        {
            try
            {
                string? folder = Path.GetDirectoryName(FileName);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.AppendAllText(FileName, line);
            }
            catch (IOException)
            {
                // A log that cannot be written must not stop the program.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}

/// <summary>The program-wide log; null until the program sets one.</summary>
public static class Internals
{
    public static Log? Log { get; set; }
}

/// <summary>Reached as Logging.Internals by callers that import this namespace: the same program-wide log.</summary>
public static class Logging
{
    public static class Internals
    {
        public static Log? Log
        {
            get => Logging_.Log;
            set => Logging_.Log = value;
        }
    }
}
