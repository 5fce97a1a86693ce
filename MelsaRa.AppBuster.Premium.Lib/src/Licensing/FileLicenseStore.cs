/*
 * Keeps the encrypted license text in one file for ILicenseStore. Load gives null for a missing,
 * empty or unreadable file. Save with null or empty text deletes the file, so both paths end in
 * the same unlicensed state. Errors are caught in both methods and only logged as warnings.
 */
using System.IO;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.AppBuster.Premium.Lib.Licensing;

/// <summary>
/// A license store in a single file, for the site.
/// </summary>
/// <remarks>
/// <para>The encrypted license goes there as it came (the crypto is the engine's).</para>
/// <para>Reading a file that is not there, or cannot be read, is not a failure: the site is
/// then unlicensed.</para>
/// <para>Writing is atomic (the new text goes first to a temporary file, which then replaces the
/// old one). An error in writing is a warning in the log.</para>
/// </remarks>
/// <param name="filePath">The file the license is kept in (created, with its folder, when saved).</param>
public sealed class FileLicenseStore(string filePath) : ILicenseStore
{
  /// <summary>The file the license is kept in.</summary>
  public string FilePath { get; } = !string.IsNullOrWhiteSpace(filePath) ? filePath : throw new ArgumentException("A license file path is required.", nameof(filePath));

  /// <summary>Reads the license text, or <see langword="null"/> if there is none (or it cannot be read).</summary>
  public string? Load()
  {
    try
    {
      if (!File.Exists(FilePath)) return null; // no license (yet)

      // Surrounding whitespace is dropped, so a trailing line break does not become part of the
      // license text; Save writes the text untouched.
      string text = File.ReadAllText(FilePath).Trim();

      return text.Length == 0 ? null : text;
    }
    catch (Exception e)
    {
      Internals.Log?.Warning("License file could not be read ({0}): {1}", FilePath, e.Message);

      return null;
    }
  }

  /// <summary>Saves the encrypted license (or forgets it, with <see langword="null"/>).</summary>
  public void Save(string? encryptedLicense)
  {
    try
    {
      if (string.IsNullOrEmpty(encryptedLicense))
      {
        if (File.Exists(FilePath)) File.Delete(FilePath); // forgetting leaves no file, so the site is unlicensed at the next start

        return;
      }

      string? folder = Path.GetDirectoryName(FilePath);

      // A bare file name has no folder part, and the file then goes in the current directory.
      if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder); // the folder is not there at the first use

      string temporaryFile = FilePath + ".tmp";

      // A failed write leaves the old license file as it was, because that file is replaced only
      // by the move below.
      File.WriteAllText(temporaryFile, encryptedLicense);
      File.Move(temporaryFile, FilePath, overwrite: true); // renaming replaces the old license in one step, and only then
    }
    catch (Exception e)
    {
      Internals.Log?.Warning("License file could not be written ({0}): {1}", FilePath, e.Message);
    }
  }
}
