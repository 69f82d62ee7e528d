using System.Globalization;
using System.IO.Compression;
using BackendStub;
using MelvoVex.Resources;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

// Tests switch the process-wide culture, so none may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvoVex.Tests;

/// <summary>
/// Each instance gets its own temp folder and a snapshot of the cultures. Dispose restores the
/// cultures and deletes the folder.
/// </summary>
public sealed class UpdaterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("melvovex-").FullName;
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture, _uiCulture = CultureInfo.CurrentUICulture;
    private readonly CultureInfo? _defaultCulture = CultureInfo.DefaultThreadCurrentCulture, _defaultUiCulture = CultureInfo.DefaultThreadCurrentUICulture;

    public void Dispose()
    {
        (CultureInfo.CurrentCulture, CultureInfo.CurrentUICulture) = (_culture, _uiCulture);
        (CultureInfo.DefaultThreadCurrentCulture, CultureInfo.DefaultThreadCurrentUICulture) = (_defaultCulture, _defaultUiCulture);
        Directory.Delete(_root, true);
    }

    /// <summary>
    /// During migration, reports arrive on a thread-pool thread, so additions are locked.
    /// </summary>
    private sealed class Recorder : IProgress<UpdateProgress>
    {
        public List<UpdateProgress> Items { get; } = [];
        public void Report(UpdateProgress value) { lock (Items) Items.Add(value); }
    }

    private string Dir(string name) => Directory.CreateDirectory(Path.Combine(_root, name)).FullName;

    /// <summary>
    /// The install and current folders always sit under this instance's root. Extra arguments go
    /// after the standard ones.
    /// </summary>
    private UpdaterOptions Options(string manifest, params string[] extra) => UpdaterOptions.Parse(
        ["--manifest", manifest, "--install-dir", Path.Combine(_root, "install"), "--current-dir", Path.Combine(_root, "current"),
         "--app-exe", "Quamezo-Launcher.exe", .. extra]);

    [Fact]
    public void Arguments_AreParsedAndChecked()
    {
        var good = Options("http://127.0.0.1:5080/launcher/getManifest", "--migration", "false", "--pid", "42", "--lang", "fr");
        Assert.True(good.IsValid(out _));
        Assert.Equal((42, "fr", false), (good.ProcessId!.Value, good.Language, good.MigrationMode));
        Assert.Equal(Path.Combine(_root, "install"), good.InstallDirectory);
        // Migration mode is valid without a manifest.
        Assert.True(UpdaterOptions.Parse(["--migration", "true", "--app-exe", "Quamezo-Launcher.exe"]).IsValid(out _));

        Assert.False(Options("not-a-url").IsValid(out var error));
        Assert.Equal(Strings.ManifestMustBeHttp, error);
        // The app executable must be relative, since it is combined with the install folder.
        Assert.False(UpdaterOptions.Parse(["--manifest", "http://h/m", "--app-exe", Path.GetFullPath("x.exe")]).IsValid(out error));
        Assert.Equal(Strings.AppExeMustBeRelative, error);
    }

    [Fact]
    public void Lang_PicksTheLanguageAndFallsBackToEnglish()
    {
        LocalizationHelper.Initialize("fr");
        Assert.Equal("La mise à jour a été annulée.", Strings.UpdateCancelled);
        // A name that is not a culture falls back to en-US rather than throwing.
        LocalizationHelper.Initialize("not a culture");
        Assert.Equal("en-US", CultureInfo.CurrentUICulture.Name);
        Assert.Equal("The update was cancelled.", Strings.UpdateCancelled);
    }

    [Fact]
    public async Task Update_InstallsThePackageFromTheBackend()
    {
        var app = BackendServer.Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        try
        {
            File.WriteAllText(Path.Combine(Dir("install"), "Quamezo-Launcher.exe"), "old");
            var progress = new Recorder();
            // A pid that runs no process is done at once.
            await new UpdateService().ExecuteAsync(Options(app.Urls.First() + "/launcher/getManifest", "--pid", int.MaxValue.ToString()),
                progress, CancellationToken.None);

            // The backend's package replaced the file written as "old".
            Assert.NotEqual("old", File.ReadAllText(Path.Combine(_root, "install", "Quamezo-Launcher.exe")));
            Assert.True(File.Exists(Path.Combine(_root, "install", "Quamezo-Launcher_Data", "StreamingAssets", "Configuration", "QuamezoLauncher_Config.txt")));
            Assert.Contains(progress.Items, p => p.Message == Strings.Downloading && p.Percent == 100);
            // The wait message comes first, before any download.
            Assert.Equal(string.Format(Strings.WaitingForProcess, int.MaxValue), progress.Items[0].Message);
        }
        finally
        {
            await app.StopAsync();
        }
    }

    [Fact]
    public async Task HashMismatch_LeavesTheInstallFolderUntouched()
    {
        var app = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        app.MapGet("/manifest", () => Results.Json(new { version = "2", url = "/package.zip", sha256 = new string('0', 64) }));
        // The package is a valid zip with one empty entry, so only the hash check can keep it out
        // of the install folder.
        app.MapGet("/package.zip", () => Results.Bytes(ZipOf("Quamezo-Launcher.exe"), "application/zip"));
        await app.StartAsync();
        try
        {
            File.WriteAllText(Path.Combine(Dir("install"), "keep.txt"), "kept");
            var error = await Assert.ThrowsAsync<InvalidDataException>(() =>
                new UpdateService().ExecuteAsync(Options(app.Urls.First() + "/manifest"), new Recorder(), CancellationToken.None));

            Assert.Equal(Strings.HashMismatch, error.Message);
            // Only the file that was already there is present, so nothing from the zip was
            // extracted.
            Assert.Equal(["keep.txt"], Directory.GetFileSystemEntries(Path.Combine(_root, "install")).Select(Path.GetFileName));
            Assert.Equal("kept", File.ReadAllText(Path.Combine(_root, "install", "keep.txt")));
        }
        finally
        {
            await app.StopAsync();
        }
    }

    [Fact]
    public async Task CancelledToken_StopsTheWait()
    {
        // Waiting for this very process never ends by itself: only the token stops it.
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new UpdateService().ExecuteAsync(
            Options("http://127.0.0.1:1/manifest", "--pid", Environment.ProcessId.ToString()), new Recorder(), cts.Token));
        // Cancellation came during the wait, before the install folder is created.
        Assert.False(Directory.Exists(Path.Combine(_root, "install")));
    }

    [Fact]
    public async Task Migration_CopiesTheFolder()
    {
        var current = Dir("current");
        File.WriteAllText(Path.Combine(current, "Quamezo-Launcher.exe"), "new");
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(current, "Data")).FullName, "a.txt"), "a");
        File.WriteAllText(Path.Combine(Dir("install"), "Quamezo-Launcher.exe"), "old");
        var migrate = () => new UpdateService().ExecuteAsync(UpdaterOptions.Parse(["--migration", "true",
            "--install-dir", Path.Combine(_root, "install"), "--current-dir", current]), new Recorder(), CancellationToken.None);

        if (OperatingSystem.IsWindows())
        {
            await migrate();
            var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Quamezo Launcher.lnk");
            Assert.True(File.Exists(shortcut));
            File.Delete(shortcut);
        }
        else
        {
            // The shortcut needs Windows' shell COM object, so that last step fails here.
            await Assert.ThrowsAnyAsync<ArgumentException>(migrate);
        }

        // The copy finishes before the shortcut step, so these checks hold on every platform.
        Assert.Equal("new", File.ReadAllText(Path.Combine(_root, "install", "Quamezo-Launcher.exe")));
        Assert.Equal("a", File.ReadAllText(Path.Combine(_root, "install", "Data", "a.txt")));
    }

    /// <summary>
    /// The archive is disposed before ToArray so its central directory gets written. Without that,
    /// the bytes would not form a complete zip.
    /// </summary>
    private static byte[] ZipOf(string entryName)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            zip.CreateEntry(entryName);
        }

        return memory.ToArray();
    }
}
