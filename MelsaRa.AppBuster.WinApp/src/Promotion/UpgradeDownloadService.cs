/*
 * Resolves an upgrade link by following redirects by hand and checks that the final host lies in
 * the allowed domain. It then downloads the package into a staging folder and checks its code
 * signature. ResolveUpgradeUriAsync must run first: DownloadAsync consumes its
 * UpgradeResolveResult, VerifySignature and LaunchInstaller act on the returned path, and
 * CancelDownload and Cleanup act on the download state the instance keeps.
 * UpgradeOfferBrokerInstall copies a package into a new access-restricted folder, checks signature
 * and UpgradeCode on that copy, runs MsiInstallationService on it and answers with a
 * ResultResponse.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

using MelsaRa.AppBuster.WinApp.Promotion.Authenticate;

namespace MelsaRa.AppBuster.WinApp.Promotion;

/// <summary>
/// Outcome of ResolveUpgradeUriAsync: Succeeded reflects the final response's status, ContentLength
/// is -1 when unknown, and ResolvedUri is set on every path.
/// </summary>
public sealed class UpgradeResolveResult
{
    public Uri ResolvedUri { get; init; } = null!;
    public bool Succeeded { get; init; }
    public bool IsBinaryDownload { get; init; }
    public bool IsMsi { get; init; }
    public string? ContentDispositionFilename { get; init; }
    public long ContentLength { get; init; }
}

public sealed class UpgradeDownloadService : IDisposable
{
    private const string AllowedTopLevelDomain = "melsara.com";
    /// <summary>
    /// Organization name that the signer check looks for as the O= part of the certificate subject.
    /// </summary>
    private const string ExpectedSignatureIssuer = "ALRITRA Software GmbH";

    private readonly HttpClient _httpClient;
    private readonly string? _preferredDownloadDirectory;
    /// <summary>
    /// Linked token source of the latest DownloadAsync call, which CancelDownload cancels and
    /// Dispose releases.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Target path of the latest download, recorded before any bytes arrive so Cleanup can also
    /// remove a partial file.
    /// </summary>
    private string? _downloadedFilePath;

    public UpgradeDownloadService(string? preferredDownloadDirectory = null)
    {
        _preferredDownloadDirectory = preferredDownloadDirectory;
        // Automatic redirects are off so ResolveUpgradeUriAsync sees every 3xx response and can
        // follow and count the hops itself.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        _httpClient = new HttpClient(handler);
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("IxlaRa-Promotion/1.0");
    }

    /// <summary>
    /// Resolve a go.id URI via HEAD, following redirects up to the final target.
    /// Validates that the final redirect target is within *.melsara.com.
    /// </summary>
    public async Task<UpgradeResolveResult> ResolveUpgradeUriAsync(string goIdUri, CancellationToken cancellationToken)
    {
        var currentUri = new Uri(goIdUri);
        var tryCount = 0;
        const int maxRedirects = 10;

        // At most ten redirect hops are followed, each resending HEAD to the new location.
        while (tryCount < maxRedirects)
        {
            cancellationToken.ThrowIfCancellationRequested();

            using var request = new HttpRequestMessage(HttpMethod.Head, currentUri);
            using var response = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            // Any status from 300 to 399 counts as a redirect; one without a Location header ends
            // the loop and leaves the link unresolved.
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                var location = response.Headers.Location;
                if (location is null)
                {
                    break;
                }

                // A relative Location is resolved against the current URI, so "/files/setup.msi"
                // keeps the current scheme and host and replaces only the path.
                currentUri = location.IsAbsoluteUri ? location : new Uri(currentUri, location);
                tryCount++;
                continue;
            }

            // Final target - validate domain
            ValidateDomain(currentUri);

            var contentType = response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant();
            var contentDisposition = response.Content.Headers.ContentDisposition;
            // Quotes around the Content-Disposition file name are stripped before the extension
            // checks look at it.
            var filename = contentDisposition?.FileName?.Trim('"');
            var contentLength = response.Content.Headers.ContentLength ?? -1;

            // Either a binary media type or a .msi or .exe ending in the path or file name marks
            // the target as an installer download.
            var isBinary = IsBinaryContentType(contentType) || IsBinaryExtension(currentUri, filename);
            var isMsi = IsMsiExtension(currentUri, filename);

            return new UpgradeResolveResult
            {
                ResolvedUri = currentUri,
                Succeeded = response.IsSuccessStatusCode,
                IsBinaryDownload = isBinary,
                IsMsi = isMsi,
                ContentDispositionFilename = filename,
                ContentLength = contentLength
            };
        }

        // Redirects exhausted or a redirect without location - report the last URI as unresolved
        ValidateDomain(currentUri);
        // Succeeded keeps its default false here, which marks the link as unresolved; the domain
        // check above still throws first for a host outside the allowed domain.
        return new UpgradeResolveResult
        {
            ResolvedUri = currentUri,
            IsBinaryDownload = false,
            IsMsi = false,
            ContentLength = -1
        };
    }

    /// <summary>
    /// Download the binary to a temp path with IProgress reporting.
    /// Returns the full path to the downloaded file.
    /// </summary>
    public async Task<string> DownloadAsync(UpgradeResolveResult resolveResult, IProgress<(long bytesRead, long totalBytes)> progress, CancellationToken cancellationToken)
    {
        // The linked source lets CancelDownload stop this download even when the caller's token is
        // never cancelled.
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = _cts.Token;

        var tempDir = this.GetUpgradeStagingDirectory();

        // Construct safe filename
        var extension = resolveResult.IsMsi ? ".msi" : ".exe";
        // The extension only matters for the fallback name; a path name is kept only when the path
        // itself ends in .msi or .exe, since IsBinaryExtension gets no disposition name here.
        var filenameFromPath = Path.GetFileName(resolveResult.ResolvedUri.AbsolutePath);
        if (string.IsNullOrEmpty(filenameFromPath) || !IsBinaryExtension(resolveResult.ResolvedUri, null))
        {
            filenameFromPath = null;
        }
        // Name precedence is Content-Disposition, then the URL path, then the fixed fallback, so a
        // disposition of "setup.msi" wins over a path ending in "x.exe".
        var safeFilename = resolveResult.ContentDispositionFilename
            ?? filenameFromPath
            ?? "IxlaRaPremium_Setup" + extension;

        // Every character invalid in a file name becomes '_', so "a:b.msi" is saved as "a_b.msi";
        // an existing file of that name is overwritten by FileMode.Create below.
        foreach (var invalidChar in Path.GetInvalidFileNameChars())
        {
            safeFilename = safeFilename.Replace(invalidChar, '_');
        }

        var filePath = Path.Combine(tempDir, safeFilename);
        _downloadedFilePath = filePath;

        // The GET uses its own client with default handler settings, unlike the HEAD requests of
        // _httpClient, which has redirects turned off.
        using var downloadClient = new HttpClient();
        downloadClient.DefaultRequestHeaders.UserAgent.ParseAdd("IxlaRa-Promotion/1.0");

        using var response = await downloadClient.GetAsync(
            resolveResult.ResolvedUri, HttpCompletionOption.ResponseHeadersRead, token);
        response.EnsureSuccessStatusCode();

        // The GET's Content-Length takes precedence over the one from HEAD; if both are missing,
        // totalBytes is -1 and progress consumers must cope with an unknown total.
        var totalBytes = response.Content.Headers.ContentLength ?? resolveResult.ContentLength;

        await using (var contentStream = await response.Content.ReadAsStreamAsync(token))
        await using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true))
        {
            var buffer = new byte[81920];
            long totalRead = 0;
            int bytesRead;

            // Copies in chunks of up to 81,920 bytes and reports the running total after each one:
            // a 200,000-byte file delivered in full chunks reports 81,920, 163,840 and 200,000.
            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead, token);
                totalRead += bytesRead;
                progress.Report((totalRead, totalBytes));
            }
        }

        return filePath;
    }

    /// <summary>
    /// Returns true if the file at <paramref name="filePath"/> is Authenticode-signed by O&amp;O.
    /// </summary>
    public bool VerifySignature(string filePath)
    {
        return IsSignedByMelsaRa(filePath);
    }

    /// <summary>
    /// WinVerifyTrust is checked first; only a file that passes it has its signer certificate read
    /// and the subject searched, case-insensitively, for the expected organization. Any exception,
    /// such as from an unsigned file, yields false.
    /// </summary>
    public static bool IsSignedByMelsaRa(string filePath)
    {
        try
        {
            if (!AuthenticateTools.IsTrusted(filePath))
            {
                return false;
            }

            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            return certificate.Subject.Contains("O=" + ExpectedSignatureIssuer, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Launch the installer. For MSI: msiexec /i "filePath".
    /// For EXE: the file itself.
    /// </summary>
    public void LaunchInstaller(string filePath, bool isMsi)
    {
        // The package is handed to msiexec with its normal interface through shell execution,
        // unlike the silent install in MsiInstallationService; other files are started directly.
        if (isMsi)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "msiexec",
                Arguments = "/i \"" + filePath + "\"",
                UseShellExecute = true
            });
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = filePath,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Cancel the in-progress download.
    /// </summary>
    public void CancelDownload()
    {
        _cts?.Cancel();
    }

    /// <summary>
    /// Delete the downloaded file from temp directory.
    /// </summary>
    public void Cleanup()
    {
        try
        {
            // Only the file from the latest DownloadAsync call is removed, and failures such as a
            // file still in use are swallowed.
            if (_downloadedFilePath is not null && File.Exists(_downloadedFilePath))
            {
                File.Delete(_downloadedFilePath);
            }
        }
        catch
        {
            // Best-effort cleanup
        }
    }

    public void Dispose()
    {
        _cts?.Dispose();
        _httpClient.Dispose();
    }


    /// <summary>
    /// Uses the preferred directory if it can be created or already exists; otherwise it uses a
    /// fixed subfolder of the temp path, which CreateDirectory leaves as is when present.
    /// </summary>
    private string GetUpgradeStagingDirectory()
    {
        if (!string.IsNullOrWhiteSpace(this._preferredDownloadDirectory))
        {
            try
            {
                Directory.CreateDirectory(this._preferredDownloadDirectory);
                return this._preferredDownloadDirectory;
            }
            catch
            {
                // Fall back to a process temp directory below.
            }
        }

        var tempDir = Path.Combine(Path.GetTempPath(), "IxlaRaPremium_Setup");
        Directory.CreateDirectory(tempDir);
        return tempDir;
    }

    /// <summary>
    /// Accepts the allowed domain itself and any host ending in a dot plus that domain; a host that
    /// only ends in the same letters without the dot fails, and the exception names the original
    /// host.
    /// </summary>
    internal static void ValidateDomain(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        if (!host.Equals(AllowedTopLevelDomain, StringComparison.Ordinal) &&
            !host.EndsWith("." + AllowedTopLevelDomain, StringComparison.Ordinal))
        {
            throw new UntrustedDomainException(uri.Host);
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against four binary media types; the resolver lowercases the
    /// value first.
    /// </summary>
    internal static bool IsBinaryContentType(string? contentType)
    {
        if (string.IsNullOrEmpty(contentType))
        {
            return false;
        }

        return contentType is "application/octet-stream" or "application/x-msi" or "application/x-msdownload" or "application/x-msdos-program";
    }

    /// <summary>
    /// Checks the URL path before the disposition name, case-insensitively; a query string is not
    /// part of AbsolutePath and so never matches.
    /// </summary>
    internal static bool IsBinaryExtension(Uri uri, string? contentDispositionFilename)
    {
        var pathLower = uri.AbsolutePath.ToLowerInvariant();
        if (pathLower.EndsWith(".msi") || pathLower.EndsWith(".exe"))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(contentDispositionFilename))
        {
            var dispLower = contentDispositionFilename.ToLowerInvariant();
            if (dispLower.EndsWith(".msi") || dispLower.EndsWith(".exe"))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Same order as IsBinaryExtension but only for .msi, so a path ending in .exe with a
    /// disposition name ending in .msi still counts as a package.
    /// </summary>
    internal static bool IsMsiExtension(Uri uri, string? contentDispositionFilename)
    {
        var pathLower = uri.AbsolutePath.ToLowerInvariant();
        if (pathLower.EndsWith(".msi"))
        {
            return true;
        }

        if (!string.IsNullOrEmpty(contentDispositionFilename) && contentDispositionFilename.ToLowerInvariant().EndsWith(".msi"))
        {
            return true;
        }

        return false;
    }
}

// ---------------------------------------------------------------------------
// Broker side of the upgrade offer: copy, verify and install run elevated.
// ---------------------------------------------------------------------------

/// <summary>
/// Installs an outdated-edition upgrade offer in the elevated broker; O&amp;O-signed
/// packages only, with the result returned to the caller as a broker response.
/// </summary>
internal static class UpgradeOfferBrokerInstall
{
    /// <summary>
    /// UpgradeCode the copied package must carry, compared case-insensitively, before it is
    /// installed.
    /// </summary>
    internal const string PremiumUpgradeCode = "{91CED37D-375C-46F2-84D8-039D44B6C9AF}";
    /// <summary>
    /// 512 MiB, or 536,870,912 bytes; larger source files are refused before any copy is made.
    /// </summary>
    private const long MaxPackageSize = 512L * 1024L * 1024L;

    /// <summary>Exit code the broker uses to refuse the command (the MSI exit codes are non-negative).</summary>
    internal const int Refused = -1;

    public static MelsaRa.AppBuster.LibEngine.Elevation.ResultResponse HandleInBroker(
        MelsaRa.AppBuster.LibEngine.Elevation.InstallUpgradeOfferCommand command)
    {
        // Own folder inside the protected system-level Temp root: the unelevated caller never gets
        // write access to it, so the Authenticode check on the copy below cannot be raced away.
        var systemTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        // A fresh GUID-named folder per call, so repeated offers never share a folder and
        // File.Copy below never meets an existing file.
        var folder = Path.Combine(systemTemp, "IxlaRa-Upgrade-" + Guid.NewGuid().ToString("N"));
        var localMsi = Path.Combine(folder, "IxlaRaPremium.msi");
        var keepFolder = false;
        try
        {
            // A false result refuses the call with the inspection text as the reason; the finally
            // block still deletes the folder if it exists.
            if (!CreatePrivateFolder(folder, out var folderReason))
            {
                return Refuse($"The installation folder '{folder}' cannot be trusted: {folderReason}");
            }

            var source = new FileInfo(command.Package);
            // The source must exist, be at most MaxPackageSize and not be a reparse point such as
            // a symbolic link or junction.
            if (!source.Exists
                || source.Length > MaxPackageSize
                || source.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return Refuse($"The package '{command.Package}' is missing or not a plain file.");
            }

            // Copy first, then verify the copy itself, so nothing can swap the file in between.
            File.Copy(source.FullName, localMsi);
            if (!UpgradeDownloadService.IsSignedByMelsaRa(localMsi))
            {
                return Refuse($"The package '{command.Package}' is not signed by ALRITRA Software.");
            }

            // An unreadable package, or one without the property, gives null, which fails the
            // comparison and is reported as "none".
            var upgradeCode = ReadUpgradeCode(localMsi);
            if (!string.Equals(upgradeCode, PremiumUpgradeCode, StringComparison.OrdinalIgnoreCase))
            {
                return Refuse($"The package '{command.Package}' is not ALRITRA AppBuster Premium (UpgradeCode {upgradeCode ?? "none"}).");
            }

            // Blocks on the asynchronous install with an unobserved progress object and no
            // cancellation; the log lands in the private folder next to the copy.
            var msiResult = new MsiInstallationService()
                .InstallAsync(localMsi, new Progress<MsiInstallProgress>(), CancellationToken.None, "FennoTo_Install.log")
                .GetAwaiter()
                .GetResult();
            // Only a failed run keeps the folder; an exception thrown before this line leaves
            // keepFolder false, so the folder is deleted.
            keepFolder = !msiResult.Success;

            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Broker: msiexec for the offered edition returned {0}.", new object[] { msiResult.ExitCode });
            // On failure the log path goes into Output and the exit code into the error text; the
            // success codes include both reboot codes, so a reboot-required install still reports
            // success.
            return new MelsaRa.AppBuster.LibEngine.Elevation.ResultResponse
            {
                Success = msiResult.Success,
                ExitCode = msiResult.ExitCode,
                RestartRequired = msiResult.RebootRequired,
                Output = msiResult.Success ? null : msiResult.LogFilePath,
                Error = msiResult.Success ? null : $"msiexec returned {msiResult.ExitCode}."
            };
        }
        finally
        {
            TryDelete(localMsi);
            if (!keepFolder)
            {
                try
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.Delete(folder, true);
                    }
                }
                catch (Exception exception)
                {
                    MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Broker: the installation folder '{0}' stays: {1}", new object[] { folder, exception.Message });
                }
            }
            // A failed upgrade keeps its folder: the MSI log is the only way to analyse the failure.
        }
    }

    /// <summary>
    /// Every refusal is logged as a warning and answered with the Refused exit code and the reason
    /// as error text.
    /// </summary>
    private static MelsaRa.AppBuster.LibEngine.Elevation.ResultResponse Refuse(string reason)
    {
        MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Warning("Broker: upgrade offer refused. {0}", new object[] { reason });
        return new MelsaRa.AppBuster.LibEngine.Elevation.ResultResponse
        {
            Success = false,
            ExitCode = Refused,
            Error = reason
        };
    }

    /// <summary>
    /// Creation is left to ProtectedDirectory.TryCreate, whose inspection text becomes the reason
    /// on failure. Afterwards the folder's ACL is replaced so that only LocalSystem and
    /// Administrators have full control, passed on to each file and subfolder created inside.
    /// </summary>
    private static bool CreatePrivateFolder(string folder, out string reason)
    {
        reason = null;
        if (!MelsaRa.Shared.Lib.Base.Security.ProtectedDirectory.TryCreate(
                folder,
                out var inspection,
                folder,
                null))
        {
            reason = inspection.ToString();
            return false;
        }

        var security = new System.Security.AccessControl.DirectorySecurity();
        // Protecting the rules without preserving them drops every inherited entry from the Temp
        // root, leaving only the two rules added below.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        var system = new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.LocalSystemSid,
            null);
        var administrators = new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid,
            null);
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(system, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(administrators, System.Security.AccessControl.FileSystemRights.FullControl, System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit, System.Security.AccessControl.PropagationFlags.None, System.Security.AccessControl.AccessControlType.Allow));
        new DirectoryInfo(folder).SetAccessControl(security);
        return true;
    }

    /// <summary>
    /// Deletion failures are only logged, so a locked file cannot turn an answered command into an
    /// exception.
    /// </summary>
    private static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch (Exception exception)
        {
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info("Broker: '{0}' could not be deleted: {1}", new object[] { file, exception.Message });
        }
    }

    /// <summary>Reads the UpgradeCode property of an MSI via the Windows Installer service, or null.</summary>
    internal static string ReadUpgradeCode(string msi)
    {
        // Backticks quote table and column names in Windows Installer SQL; Property is that
        // table's key, so at most one row comes back.
        const string query = "SELECT `Value` FROM `Property` WHERE `Property`='UpgradeCode'";
        nint database = IntPtr.Zero;
        nint view = IntPtr.Zero;
        nint record = IntPtr.Zero;
        try
        {
            // Each native call returns zero on success; the first nonzero status ends the lookup
            // with null, and a package without an UpgradeCode row fails at MsiViewFetch.
            if (NativeMethods.MsiOpenDatabase(msi, NativeMethods.MSIDBOPEN_READONLY, out database) != 0)
            {
                return null;
            }
            if (NativeMethods.MsiDatabaseOpenView(database, query, out view) != 0)
            {
                return null;
            }
            if (NativeMethods.MsiViewExecute(view, IntPtr.Zero) != 0)
            {
                return null;
            }
            if (NativeMethods.MsiViewFetch(view, out record) != 0)
            {
                return null;
            }

            // The buffer holds 64 characters, enough for a braced GUID of 38; a longer value makes
            // MsiRecordGetString return a nonzero status, giving null.
            uint length = 64;
            var buffer = new System.Text.StringBuilder((int)length);
            return NativeMethods.MsiRecordGetString(record, 1, buffer, ref length) == 0 ? buffer.ToString() : null;
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
        finally
        {
            // Handles are closed in reverse order of opening, and only those actually obtained.
            if (record != IntPtr.Zero) NativeMethods.MsiCloseHandle(record);
            if (view != IntPtr.Zero) NativeMethods.MsiCloseHandle(view);
            if (database != IntPtr.Zero) NativeMethods.MsiCloseHandle(database);
        }
    }

    private static class NativeMethods
    {
        public static readonly nint MSIDBOPEN_READONLY = IntPtr.Zero;

        [DllImport("msi.dll", EntryPoint = "MsiOpenDatabaseW", CharSet = CharSet.Unicode)]
        public static extern uint MsiOpenDatabase(string databasePath, nint persist, out nint database);

        [DllImport("msi.dll", EntryPoint = "MsiDatabaseOpenViewW", CharSet = CharSet.Unicode)]
        public static extern uint MsiDatabaseOpenView(nint database, string query, out nint view);

        [DllImport("msi.dll", EntryPoint = "MsiViewExecute")]
        public static extern uint MsiViewExecute(nint view, nint record);

        [DllImport("msi.dll", EntryPoint = "MsiViewFetch")]
        public static extern uint MsiViewFetch(nint view, out nint record);

        [DllImport("msi.dll", EntryPoint = "MsiRecordGetStringW", CharSet = CharSet.Unicode)]
        public static extern uint MsiRecordGetString(nint record, uint field, System.Text.StringBuilder value, ref uint length);

        [DllImport("msi.dll", EntryPoint = "MsiCloseHandle")]
        public static extern uint MsiCloseHandle(nint handle);
    }
}
