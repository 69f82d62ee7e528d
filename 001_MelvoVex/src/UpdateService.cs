namespace MelvoVex;

using MelvoVex.Resources;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Runs one update: waits for an optional process to exit, then either installs a downloaded
/// package or copies the current folder into the install folder.
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Shared by the manifest fetch and every package download for the life of the process.
    /// </summary>
    private static readonly HttpClient _http = new();

    public async Task ExecuteAsync(UpdaterOptions options, IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
    {
        // Without a pid nothing is waited for, and the update starts at once.
        if (options.ProcessId is int pid)
        {
            progress.Report(new(string.Format(Strings.WaitingForProcess, pid), 0));
            await WaitForExitAsync(pid, cancellationToken);
        }

        await (options.MigrationMode
            ? MigrateAsync(options, progress, cancellationToken)
            : UpdateAsync(options, progress, cancellationToken));
    }

    private static async Task WaitForExitAsync(int pid, CancellationToken cancellationToken)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            return; // That process no longer runs: nothing to wait for.
        }

        using (process)
        {
            await process.WaitForExitAsync(cancellationToken);
        }
    }

    private static async Task UpdateAsync(UpdaterOptions options, IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
    {
        progress.Report(new(Strings.DownloadingManifest, 0));
        var json = await _http.GetStringAsync(options.ManifestUri, cancellationToken);
        // Required members make a manifest without version, url or sha256 throw a JsonException.
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json) ?? throw new JsonException("Empty manifest.");

        // GetTempFileName already creates the empty file. The finally deletes it whatever step
        // fails, including a hash mismatch or cancellation.
        var packagePath = Path.GetTempFileName();
        try
        {
            await DownloadAsync(new Uri(options.ManifestUri, manifest.Url), packagePath, progress, cancellationToken);

            progress.Report(new(Strings.Verifying, 100));
            string actual;
            await using (var stream = File.OpenRead(packagePath))
            {
                // ToHexString gives 64 uppercase hex digits, so the manifest's hash may be
                // lowercase, dash-separated or padded with spaces and still match.
                actual = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
            }

            // Checked before InstallDirectory is touched, so a bad package never replaces a working install.
            if (!string.Equals(actual, manifest.Sha256.Replace("-", "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(Strings.HashMismatch);
            }

            progress.Report(new(Strings.Installing, 100));
            Directory.CreateDirectory(options.InstallDirectory);
            // Package files replace same-named ones. Files the package lacks stay in the install
            // folder.
            await ZipFile.ExtractToDirectoryAsync(packagePath, options.InstallDirectory, overwriteFiles: true, cancellationToken);
        }
        finally
        {
            File.Delete(packagePath);
        }
    }

    private static async Task DownloadAsync(Uri url, string path, IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
    {
        progress.Report(new(Strings.Downloading, 0));
        // Only the headers are awaited, so the body streams to disk instead of being buffered
        // whole.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Without a Content-Length, total stays 0 and only the final 100 is reported.
        var total = response.Content.Headers.ContentLength ?? 0;

        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var target = File.Create(path);
        var buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            received += read;
            if (total > 0)
            {
                // Example: 40,960 of 163,840 bytes gives 25. Math.Min holds the percent at 100 if
                // the body runs past the declared length.
                progress.Report(new(Strings.Downloading, Math.Min(100, received * 100.0 / total)));
            }
        }

        progress.Report(new(Strings.Downloading, 100));
    }

    private static async Task MigrateAsync(UpdaterOptions options, IProgress<UpdateProgress> progress, CancellationToken cancellationToken)
    {
        progress.Report(new(Strings.CopyingFiles, 0));
        // The copy runs off the UI thread; the shortcut is created back on the caller's (STA) thread.
        await Task.Run(() =>
        {
            Directory.CreateDirectory(options.InstallDirectory);
            // Folders are made first so empty ones are copied too and every file's target folder
            // exists.
            foreach (var directory in Directory.GetDirectories(options.CurrentDirectory, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(options.InstallDirectory, Path.GetRelativePath(options.CurrentDirectory, directory)));
            }

            var files = Directory.GetFiles(options.CurrentDirectory, "*", SearchOption.AllDirectories);
            for (var i = 0; i < files.Length; i++)
            {
                var target = Path.Combine(options.InstallDirectory, Path.GetRelativePath(options.CurrentDirectory, files[i]));
                File.Copy(files[i], target, overwrite: true);
                // Example: the third of four files reports 75. An empty folder reports nothing, so
                // there is no division by zero.
                progress.Report(new(Strings.CopyingFiles, (i + 1) * 100.0 / files.Length));
            }
        }, cancellationToken);

        progress.Report(new(Strings.CreatingShortcut, 100));
        ShortcutHelper.CreateShortcut(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Quamezo Launcher.lnk"),
            Path.Combine(options.InstallDirectory, options.ApplicationExecutable));
    }
}
