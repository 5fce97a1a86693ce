/*
 * Turns a finished HTML report into a PDF by running the installed Microsoft Edge headless with
 * print-to-pdf. FindEdge locates the executable. TryConvert starts it with a throwaway profile,
 * waits up to Timeout, and counts success only as a non-empty PDF on disk, logging failures and
 * returning false.
 */
using System.IO;
using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Premium.Lib.Reports;

/// <summary>The PDF step. Edge is the renderer because it is the HTML engine Windows itself
/// ships. It runs headless with a private profile: the report is local text, there is
/// nothing to fetch.</summary>
public static class ReportPdf
{
   /// <summary>How long Edge gets to render one report before it is treated as stuck.</summary>
   public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(90);

   /// <summary>The installed Edge, or <c>null</c>: the app-path registration first, the
   /// usual install folders second.</summary>
   public static string? FindEdge()
   {
      // LocalMachine is checked before CurrentUser, so a machine-wide registration wins.
      foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
      {
         try
         {
            using var hklm = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(
               @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe");
            // The key's default value holds the path, sometimes quoted, so quotes are trimmed
            // before checking that the file exists.
            if (key?.GetValue(null) is string path && File.Exists(path.Trim('"')))
               return path.Trim('"');
         }
         catch (Exception) { /* no registration - the folders below */ }
      }

      foreach (var root in new[] { Environment.SpecialFolder.ProgramFilesX86,
                                    Environment.SpecialFolder.ProgramFiles })
      {
         var path = Path.Combine(Environment.GetFolderPath(root),
            @"Microsoft\Edge\Application\msedge.exe");
         if (File.Exists(path)) return path;
      }

      return null;
   }

   /// <summary>Renders the HTML to the PDF beside it. False when Edge is missing, does not
   /// finish within <see cref="Timeout"/>, or leaves no file - the report then ships as the
   /// page alone, never as a failure.</summary>
   public static bool TryConvert(string htmlPath, string pdfPath)
   {
      var edge = FindEdge();
      if (edge == null)
      {
         Internals.Log?.Info("Report: no PDF, Microsoft Edge is not installed.");
         return false;
      }

      // A private profile keeps Edge off any open browser session the user has running.
      var profile = Path.Combine(Path.GetTempPath(), "IxlaRa-ReportPdf-" + Guid.NewGuid().ToString("N"));
      try
      {
         // Removing an older PDF first means the existence check after the run can only see this
         // run's output.
         if (File.Exists(pdfPath)) File.Delete(pdfPath);

         var psi = new System.Diagnostics.ProcessStartInfo(edge)
                   {
                      UseShellExecute = false,
                      CreateNoWindow = true
                   };
         // ArgumentList quotes each entry, so paths with spaces arrive intact; the HTML is passed
         // as a file URI.
         foreach (var argument in new[]
                  {
                     "--headless", "--disable-gpu", "--no-first-run", "--no-default-browser-check",
                     "--disable-extensions", "--user-data-dir=" + profile,
                     "--no-pdf-header-footer",
                     "--print-to-pdf=" + pdfPath, new Uri(htmlPath).AbsoluteUri
                  }) psi.ArgumentList.Add(argument);

         using var process = System.Diagnostics.Process.Start(psi);
         if (process == null) return false;

         // The 90 s Timeout becomes 90000 ms here.
         if (!process.WaitForExit((int)Timeout.TotalMilliseconds))
         {
            // The whole tree is killed so processes Edge started end too; a kill failure is
            // ignored.
            try { process.Kill(entireProcessTree: true); } catch (Exception) { }
            Internals.Log?.Info("Report: Edge did not finish the PDF within {0} s.", Timeout.TotalSeconds);
            return false;
         }

         // A zero-length file counts as not written.
         var written = File.Exists(pdfPath) && new FileInfo(pdfPath).Length > 0;
         Internals.Log?.Info("Report: PDF {0} (Edge exit code {1}).",
            written ? "written to " + pdfPath : "not written", process.ExitCode);
         return written;
      }
      catch (Exception ex)
      {
         Internals.Log?.Info("Report: PDF not written: {0}", ex.Message);
         return false;
      }
      finally
      {
         // Runs on every outcome, including timeout and exceptions; a folder that cannot be
         // deleted is left in temp.
         try { if (Directory.Exists(profile)) Directory.Delete(profile, recursive: true); }
         catch (Exception) { /* temp leftover */ }
      }
   }
}
