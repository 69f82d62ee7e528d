// L1 to L4: the launcher's start, LauncherUpdateManager.Start as the example's scene runs it.
using System.Diagnostics;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test checks what the update manager does at start, through the screen dump, the logs and
/// the files in the scratch LocalAppData.
/// </summary>
public class StartupTests : LauncherTest
{
    [Fact]
    public async Task L1_LegacyInstall_ShowsTheInstallerPanelOnly()
    {
        // The data folder sits under Programs rather than LocalAppData. Within the two seconds
        // waited, no updater is installed and only the installer panel shows.
        await Start(Path.Combine(Scratch, "Programs", "Quamezo-Launcher", "Quamezo-Launcher_Data"));
        Assert.False(Run(() => File.Exists(UpdaterExe), 2));
        Assert.Contains("Panel_InstallerRequired", Screen);

        // Not the running executable's folder: its removal is refused and the launcher keeps running.
        Scene.UpdateManager.OnClickDownloadInstaller();
        // The installer link is opened through Host, which records it rather than starting a
        // browser.
        Assert.Equal(["https://Rallevio.example/Quamezo-Launcher/Installer/QuamezoLauncherSetup.exe"], Host.OpenedUrls);
        Assert.True(Logged("Legacy installation removal refused"));
        Assert.False(Host.QuitRequested);
    }

    [Fact]
    public async Task L2_MissingUpdater_IsInstalledFromItsManifest()
    {
        await Start();
        Assert.True(Run(() => Logged("Updater successfully installed.")));
        // The package's updater file begins with Placeholder, which tells it apart from any file
        // written by the test.
        Assert.StartsWith("Placeholder", File.ReadAllText(UpdaterExe));
    }

    [Fact]
    public async Task L2_WrongHash_InstallsNothingAndKeepsTheOldUpdater()
    {
        // An existing updater with known content lets the test prove it is left untouched.
        Directory.CreateDirectory(Path.GetDirectoryName(UpdaterExe));
        File.WriteAllText(UpdaterExe, "old");
        await Start();
        // The updater's download is answered with another package than its manifest describes.
        Environment.SetEnvironmentVariable("UNITY_STUB_URL_MAP", $"{BackendUrl}/files/updater.zip={BackendUrl}/files/quamezo.zip;"
            + Environment.GetEnvironmentVariable("UNITY_STUB_URL_MAP"));
        // The map can still be changed after Start because no frame has run yet, so the first
        // updater download already gets the other package.
        Assert.True(Run(() => Logged("SHA256 verification FAILED")));
        Assert.True(RunUntilTabsShown());
        Assert.Equal("old", File.ReadAllText(UpdaterExe));
    }

    [Fact]
    public async Task UpdaterOfAnotherVersion_IsReplaced()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UpdaterExe));
        // Any assembly whose product version is not the backend's "100".
        File.Copy(typeof(FactAttribute).Assembly.Location, UpdaterExe);
        await Start();
        Assert.True(Run(() => Logged("Updater successfully installed.")));
        Assert.StartsWith("Placeholder", File.ReadAllText(UpdaterExe));
    }

    [Fact]
    public async Task UndeletableOldTempZip_DoesNotStallStartup()
    {
        // TMPDIR points into the scratch folder, so this zip lies inside it.
        string zip = Path.Combine(Path.GetTempPath(), "Quamezo-LauncherUpdater.zip");
        File.WriteAllText(zip, "stale");
        // Root may delete any file, so the file is made immutable.
        Process.Start("chattr", ["+i", zip]).WaitForExit();
        try
        {
            await Start();
            Assert.True(Run(() => Logged("Could not remove old temporary LauncherUpdater ZIP")));
            Assert.True(RunUntilTabsShown());
        }
        finally
        {
            // The flag is cleared even when an assertion fails. Otherwise DisposeAsync could not
            // delete the scratch folder that holds the zip.
            Process.Start("chattr", ["-i", zip]).WaitForExit();
        }
    }

    [Fact]
    public async Task L3_OtherLauncherVersion_HandsOverToTheUpdaterAndQuits()
    {
        // A launcher version different from the running one sends the launcher to its updater.
        Data["launcherVersion"] = "202701010000";
        await Start();
        Assert.True(Run(() => Host.QuitRequested));
        // The install and current directories are both the launcher's folder under LocalAppData,
        // the data path Start uses by default.
        Assert.True(Logged("LauncherUpdater launching with: manifestUrl = http://127.0.0.1:5080/launcher/getManifest --install-dir = "
            + Path.Combine(LocalAppData, "Quamezo-Launcher") + " --current-dir = " + Path.Combine(LocalAppData, "Quamezo-Launcher")));
        // fr is used because no language was saved.
        Assert.True(Logged("--lang = fr"));
        Assert.True(Logged("updaterExe = " + UpdaterExe));
        Assert.DoesNotContain("Button_Launch\n", Screen);
    }

    [Fact]
    public async Task L3_OtherLauncherVersion_WithoutTheUpdater_CarriesOn()
    {
        Data["launcherVersion"] = "202701010000";
        await Start();
        // The updater's download fails, so there is no updater to hand over to.
        Environment.SetEnvironmentVariable("UNITY_STUB_URL_MAP", $"{BackendUrl}/files/updater.zip={BackendUrl}/files/none.zip;"
            + Environment.GetEnvironmentVariable("UNITY_STUB_URL_MAP"));
        // The redirect points at a package the backend does not have, so the download answers 404
        // and no updater exists to hand over to.
        Assert.True(Run(() => Logged("Updater not found")));
        Assert.True(RunUntilTabsShown());
        Assert.False(Host.QuitRequested);
    }

    [Fact]
    public async Task L4_VersionsAndNetworkCheck_ShowTheLaunchButton()
    {
        // The installed game's version is read from this config, which Text_QuamezoVersion shows
        // below.
        string config = Path.Combine(LocalAppData, "Quamezo", "Quamezo_Data", "StreamingAssets", "Configuration", "Quamezo_Config.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(config));
        File.WriteAllText(config, "AppVersion = 2026.11.30\n");
        await Start();
        Assert.True(RunUntilTabsShown());
        string screen = Screen;
        Assert.Contains("Text_LauncherVersion \"Launcher - 2026.12.01.09.00\"", screen);
        Assert.Contains("Text_QuamezoVersion \"Quamezo - 2026.11.30\"", screen);
        Assert.Contains("Button_Launch\n    Text \"Lancer Quamezo\"", screen);
        Assert.DoesNotContain("Canvas_Popup", screen);
    }

    /// <summary>
    /// A 502 status shows a proxy hint and the proxy button, while a 500 status shows neither.
    /// </summary>
    [Theory]
    [InlineData(502, "HTTP/1.1 502 Bad Gateway - Veuillez vérifier vos paramètres proxy", true)]
    [InlineData(500, "Désolé : notre serveur rencontre un problème.", false)]
    public async Task L4_SiteError_ShowsThePopup(int status, string message, bool proxyButton)
    {
        Data["siteStatus"] = status;
        await Start();
        Assert.True(Run(() => Screen.Contains("Text_Error \"" + message)));
        Assert.Equal(proxyButton, Screen.Contains("Button_Proxy"));
        // No game config exists in the scratch LocalAppData, so the version text reports that the
        // game is not installed.
        Assert.Contains("Text_QuamezoVersion \"Quamezo n'est pas installé\"", Screen);
        Assert.DoesNotContain("Button_Launch\n", Screen);
    }
}
