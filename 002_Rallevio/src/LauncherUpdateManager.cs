/*
 * Runs the launcher's startup checks. An install outside LocalApplicationData is refused, and the
 * user is offered the installer instead. Otherwise the separate updater is installed or refreshed
 * from a backend manifest, and then the launcher's own config version is compared with the
 * backend's. A mismatch hands off to the updater and quits; a match or most failures fall through
 * to CarryOnNormalLauncherBehavior, which reads the app version, probes the network and enables
 * the launch button or shows an error popup. The waittingForUpdater flag is shared between the
 * manifest callback, the install coroutine and StartupSequence, which waits on it before the
 * version check may run.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.Networking;
using UnityEngine.Localization;
using UnityEngine.Localization.Components;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Diagnostics;
using System;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.UI;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Generic;
using UnityEngine.SceneManagement;
using System.Runtime.InteropServices;

/// <summary>
/// Every serialized reference below is used without a null check except installerRequiredPanel, so
/// all the others must be assigned in the scene.
/// </summary>
public class LauncherUpdateManager : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI operationsText;

    public LauncherUI launcherUI;

    [Header("Error popup")]
    [SerializeField]
    private GameObject canvasPopup;
    [SerializeField]
    private GameObject panelPopup;
    [SerializeField]
    private TextMeshProUGUI loadingMessage;
    [SerializeField]
    private TextMeshProUGUI errorMessage;
    [SerializeField]
    private Button proxyButton;


    [Header("Launcher Updater popup")]
    [SerializeField]
    private GameObject launcherUpdaterPanel;

    [Header("Installer required popup")]
    [SerializeField]
    private GameObject installerRequiredPanel;
    private const string InstallerDownloadUrl = "https://Rallevio.example/Quamezo-Launcher/Installer/QuamezoLauncherSetup.exe";


    [Header("Version texts")]
    [SerializeField]
    private TextMeshProUGUI quamezoVersionText;
    [SerializeField]
    private TextMeshProUGUI launcherVersionText;

    /// <summary>
    /// Filled asynchronously from the localized table in CarryOnNormalLauncherBehavior; until that
    /// lookup completes, the network-check animation shows only the dots.
    /// </summary>
    private string checkingNetworkString = "";

    /// <summary>
    /// Written by FetchAppVersion from whichever app config it read, and shown on the app version
    /// label.
    /// </summary>
    private string quamezo_Latest_Version;
    /// <summary>
    /// Set from the launcher's own config line; CheckLauncherVersionForUpdate compares its dotless
    /// form with the backend value.
    /// </summary>
    private string launcher_Version;
    private string launcherDirectoryPath = string.Empty;
    private string launcherUdaterVersionFromBackend = string.Empty;

    /// <summary>
    /// Read only by StartupSequence; it stays true until the updater step reports back through one
    /// of its exits.
    /// </summary>
    private bool waittingForUpdater = true;

    // Start is called before the first frame update
    void Start()
    {
        // The error/loading canvas stays hidden until CheckNetwork shows it for the connectivity
        // probe.
        canvasPopup.SetActive(false);
        operationsText.text = "";
        // Called before the startup coroutine starts, so it runs before any of the localized
        // lookups made later in this class.
        launcherUI.Initlanguage();

        // Optional reference: the only popup this class checks for null before use.
        if (installerRequiredPanel != null)
        {
            installerRequiredPanel.SetActive(false);
        }

        // Runs as a coroutine because it has to wait across frames for the updater step.
        StartCoroutine(StartupSequence());
    }

    private IEnumerator StartupSequence()
    {
        // A legacy install stops the sequence here: no updater work and no version check run, and
        // only the installer panel is shown.
        if (IsLegacyInstallation())
        {
            ShowInstallerRequiredPanel();
            yield break;
        }

        EnsureUpdaterInstalledAndUpToDate();
        // waittingForUpdater starts true and every branch of EnsureUpdaterInstalledAndUpToDate
        // (and every exit of the install coroutine) clears it; a branch that leaves it true stalls
        // startup here for good.
        yield return new WaitWhile(() => waittingForUpdater);
        // Runs once the gate opens, whether the updater was installed, left as it was, or failed
        // to install.
        CheckLauncherVersionForUpdate();
    }

    /// <summary>
    /// Fetches the updater manifest and installs the updater when its exe is missing, carries no
    /// product version, or carries another version than the backend's.
    /// </summary>
    private void EnsureUpdaterInstalledAndUpToDate()
    {
        // Same folder and exe path that InstallMelvoVexInAppData extracts into and LaunchUpdater
        // starts, so the three paths must stay in step.
        string installedUpdaterFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quamezo-LauncherUpdater");

        string updaterExe = Path.Combine(
            installedUpdaterFolder,
            "Quamezo-LauncherUpdater.exe");

        // Get updater manifest from backend
        Rallevio.Backend.GetUpdaterManifest().Then(delegate (Rallevio.Backend.UpdaterManifest manifest)
        {
            // If Launcher Updater is not installed, install it before everything
            if (!File.Exists(updaterExe))
            {
                // =========================================================================================================
                // --- IF NOT EXIST, DO INSTALL ---
                // =========================================================================================================
                StartCoroutine(InstallMelvoVexInAppData(manifest.url, manifest.sha256));
            }
            else if (!string.IsNullOrEmpty(manifest.version))
            {
                // =========================================================================================================
                // --- IF EXIST AND THERE'S A VERSION TO COMPARE ---
                // =========================================================================================================
                // Get current LauncherUpdater version
                var currentUpdaterVersion = FileVersionInfo.GetVersionInfo(updaterExe).ProductVersion;
                // ProductVersion comes from the exe's version resource and can be null or empty;
                // that case is handled like a missing updater and reinstalls it.
                if (!string.IsNullOrEmpty(currentUpdaterVersion))
                {
                    // remove dots from current updater version
                    string buildNumber_LauncherUpdater = currentUpdaterVersion.Replace(".", "");

                    UnityEngine.Debug.LogError("LauncherUpdater Version on database: " + manifest.version + " vs current Version: " + buildNumber_LauncherUpdater);

                    // compare current updater version of the build from the online database
                    if (string.Compare(manifest.version, buildNumber_LauncherUpdater) == 0)
                    {
                        UnityEngine.Debug.LogError("LauncherUpdater version on database is lower, so do nothing");
                        // Equal versions: nothing to install, so the startup gate is released
                        // directly here.
                        waittingForUpdater = false;
                        return;
                    }
                    else
                    {
                        UnityEngine.Debug.LogError("LauncherUpdater version on database is higher, so do try to update LauncherUpdater");
                        // The install coroutine clears the gate itself on each of its exits, so it
                        // is not cleared here.
                        StartCoroutine(InstallMelvoVexInAppData(manifest.url, manifest.sha256));
                    }
                }
                else
                {
                    UnityEngine.Debug.LogError("LauncherUpdater version is null, most likely because it is not intalled, so trying to install it");
                    StartCoroutine(InstallMelvoVexInAppData(manifest.url, manifest.sha256));
                }
            }
            else
            {
                UnityEngine.Debug.LogError("Version of LauncherUpdater from backend is null or empty");
                // Without a backend version, an existing updater is kept as it is and startup
                // moves on.
                waittingForUpdater = false;
                return;
            }
        }).Catch(delegate (Exception ex)
        {
            // Manifest errors skip the updater step entirely and let the launcher version check
            // proceed.
            waittingForUpdater = false;
            UnityEngine.Debug.LogError("Error while getting Updater manifest: " + ex.Message);
            return;
        })
            .Finally(delegate ()
            {
                return;
            });
    }

    private IEnumerator InstallMelvoVexInAppData(string updaterZipUrl, string updaterZipSha256)
    {
        // The panel stays visible for the whole download and install. Each exit path below hides
        // it before clearing the gate.
        launcherUpdaterPanel.SetActive(true);

        string localAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string installedUpdaterFolder = Path.Combine(localAppDataDir, "Quamezo-LauncherUpdater");
        // Fixed file name in the system temp folder, reused on every run.
        string temporaryZipPath = Path.Combine(Path.GetTempPath(), "Quamezo-LauncherUpdater.zip");

        try
        {
            // A stale ZIP from an earlier run is removed first so the download and hash check only
            // ever see this run's bytes.
            if (File.Exists(temporaryZipPath))
            {
                File.Delete(temporaryZipPath);
            }
        }
        catch (Exception ex)
        {
            // If the old ZIP cannot be removed, the install is abandoned and any existing updater
            // is left untouched.
            UnityEngine.Debug.LogError(string.Format("Could not remove old temporary LauncherUpdater ZIP: {0}", ex));
            launcherUpdaterPanel.SetActive(false);
            waittingForUpdater = false;
            yield break;
        }

        using (UnityWebRequest request = UnityWebRequest.Get(updaterZipUrl))
        {
            // DownloadHandlerFile streams the body straight to disk, so the hash below is computed
            // from the file, not from memory.
            request.downloadHandler = new DownloadHandlerFile(temporaryZipPath);

            yield return request.SendWebRequest();

            // On a failed request any partial file is removed. Cleanup errors are swallowed
            // because the install is being abandoned anyway.
            if (request.result != UnityWebRequest.Result.Success)
            {
                UnityEngine.Debug.LogError("Updater download failed: " + request.error);

                try
                {
                    if (File.Exists(temporaryZipPath))
                    {
                        File.Delete(temporaryZipPath);
                    }
                }
                catch
                {
                }

                launcherUpdaterPanel.SetActive(false);
                waittingForUpdater = false;
                yield break;
            }

            // The hash is checked before anything in the install folder is touched, so a
            // mismatching download leaves the current updater in place.
            if (!VerifySha256(temporaryZipPath, updaterZipSha256))
            {
                UnityEngine.Debug.LogError("LauncherUpdater SHA256 verification FAILED. The downloaded updater will NOT be installed.");

                try
                {
                    if (File.Exists(temporaryZipPath))
                    {
                        File.Delete(temporaryZipPath);
                    }
                }
                catch
                {
                }

                launcherUpdaterPanel.SetActive(false);
                waittingForUpdater = false;
                yield break;
            }

            UnityEngine.Debug.Log("LauncherUpdater SHA256 verification successful.");

            try
            {
                // The old folder is removed recursively first because ExtractToDirectory throws
                // when a target file already exists.
                if (Directory.Exists(installedUpdaterFolder))
                {
                    Directory.Delete(installedUpdaterFolder, true);
                }

                Directory.CreateDirectory(installedUpdaterFolder);
                ZipFile.ExtractToDirectory(temporaryZipPath, installedUpdaterFolder);

                File.Delete(temporaryZipPath);

                UnityEngine.Debug.Log("Updater successfully installed.");
            }
            catch (Exception ex)
            {
                // Install errors are only logged; the gate is still cleared below, and startup
                // continues with whatever the folder now holds.
                UnityEngine.Debug.LogError(string.Format("LauncherUpdater installation failed: {0}", ex));
            }
            finally
            {
                // Removes the ZIP again in case extraction threw before the delete inside the try
                // block ran.
                try
                {
                    if (File.Exists(temporaryZipPath))
                    {
                        File.Delete(temporaryZipPath);
                    }
                }
                catch
                {
                }
            }
        }

        // Reached after success or after a logged install error; the early exits above perform
        // these two steps themselves.
        launcherUpdaterPanel.SetActive(false);
        waittingForUpdater = false;
    }

    public bool IsLegacyInstallation()
    {
        // Trailing separators are trimmed on both paths so the equality and prefix checks compare
        // like with like.
        string launcherFolder = Path.GetFullPath(GetLauncherInstallFolder())
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string localAppDataFolder = Path.GetFullPath(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        ).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // The separator appended to the prefix stops a sibling folder from matching. For example,
        // ...\AppData\Local\Launcher counts as inside, but ...\AppData\LocalOther does not.
        bool isInLocalAppData = launcherFolder.Equals(localAppDataFolder, StringComparison.OrdinalIgnoreCase)
            || launcherFolder.StartsWith(localAppDataFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

        // Any folder outside LocalApplicationData is treated as legacy, whatever its name.
        bool isLegacyInstallation = !isInLocalAppData;

        UnityEngine.Debug.Log(
            "Launcher installation check: folder='" + launcherFolder +
            "', localAppData='" + localAppDataFolder + "', " +
            string.Format("isInLocalAppData={0}, isLegacyInstallation={1}", isInLocalAppData, isLegacyInstallation)
        );

        return isLegacyInstallation;
    }

    private string GetOfficialLauncherFolder()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quamezo-Launcher"
        );
    }

    /// <summary>
    /// Returns the official folder unchanged; LaunchUpdater passes it as --install-dir.
    /// </summary>
    private string GetTargetLauncherFolder()
    {
        return GetOfficialLauncherFolder();
    }

    public string GetLauncherInstallFolder()
    {
        // Application.dataPath is the player's data folder, so its parent is the folder holding
        // the launcher exe. IsLegacyInstallation and the removal script both depend on this.
        DirectoryInfo parentDirectory = Directory.GetParent(Application.dataPath);

        return parentDirectory.FullName;
    }

    private void CheckLauncherVersionForUpdate()
    {
        // Built from the backend's launcher root with trailing slashes removed, then handed to the
        // updater as --manifest.
        string manifestUrl = Path.Combine(
            Rallevio.Backend.LauncherRootUrl.TrimEnd('/'),
            "getManifest"
        );

        // Starts empty, so when the search below throws, the length check skips all reading after
        // the catch has already started the normal flow.
        var subfolders = new string[] { };

        string targetAppName = "/QuamezoLauncher_Config.txt";
        string appPath = Application.dataPath;

        try
        {
            // Searches the whole data folder recursively and uses the first StreamingAssets match.
            subfolders = Directory.GetDirectories(appPath, "StreamingAssets", System.IO.SearchOption.AllDirectories);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.Log("Launcher could not find StreamingAssets folder. Error = " + ex.ToString());

            launcherVersionText.GetComponent<LocalizeStringEvent>().StringReference = new LocalizedString("LauncherUITexts", "LauncherVersionNotFound");

            CarryOnNormalLauncherBehavior();
        }

        if (subfolders != null && subfolders.Length > 0)
        {
            string directoryPath = subfolders[0] + "/" + "Configuration";

            if (Directory.Exists(directoryPath))
            {
                // Expects the launcher config inside a Configuration folder of that
                // StreamingAssets; the first line containing the key wins.
                string[] configTexts = File.ReadAllLines(directoryPath + targetAppName);

                bool versionFound = false;

                foreach (var line in configTexts)
                {
                    if (line.Contains("AppVersion ="))
                    {
                        // Substring(13) assumes the line starts with the key followed by one
                        // space: "AppVersion = 1.2.3" yields "1.2.3".
                        UnityEngine.Debug.Log("quamezo_Launcher_Version = " + line.Substring(13));

                        launcher_Version = line.Substring(13);

                        // Reset the localized reference once you want user to
                        // be able to change language anytime
                        launcherVersionText.GetComponent<LocalizeStringEvent>().StringReference = null;

                        // The localized binding was cleared just before, so the
                        // LocalizeStringEvent no longer overwrites this literal text.
                        launcherVersionText.text = "<b>Launcher - </b>" + launcher_Version;

                        versionFound = true;

                        break;
                    }
                }

                if (!versionFound)
                {
                    launcherVersionText.GetComponent<LocalizeStringEvent>().StringReference = new LocalizedString("LauncherUITexts", "LauncherVersionNotFound");

                    CarryOnNormalLauncherBehavior();
                }
                else
                {
                    // The local version was found, so the backend value now decides between
                    // updating and a normal start.
                    Rallevio.Backend.GetLauncherVersion().Then(delegate (Rallevio.Backend.LauncherParameter version)
                    {
                        // launcher_Version is empty only when the key line is exactly "AppVersion
                        // = " (13 characters); that case forces an update.
                        if (!string.IsNullOrEmpty(launcher_Version))
                        {
                            if (!string.IsNullOrEmpty(version.value))
                            {
                                // Regroups the first run of twelve digits as 4.2.2.2.2 for
                                // display, e.g. 123456789012 becomes 1234.56.78.90.12; text that
                                // does not match passes through unchanged.
                                string dateFormatted = Regex.Replace(version.value, @"(\d{4})(\d{2})(\d{2})(\d{2})(\d{2})", "$1.$2.$3.$4.$5");

                                // The label now shows the backend value, not the local one, even
                                // when an update follows.
                                launcherVersionText.text = "<b>Launcher - </b>" + dateFormatted;

                                // Same dotless form as for the updater: local 1.2.3 becomes 123,
                                // which must equal the backend string exactly.
                                string buildNumber_Launcher = launcher_Version.Replace(".", "");

                                UnityEngine.Debug.LogError("Launcher Version on database: " + version.value + " vs current Version: " + buildNumber_Launcher);

                                // Only equality is tested, not order, so a lower backend value
                                // also starts the updater.
                                if (string.Compare(version.value, buildNumber_Launcher) == 0)
                                {
                                    UnityEngine.Debug.Log("quamezoLauncher_Version is the same as database.");

                                    CarryOnNormalLauncherBehavior();
                                }
                                else
                                {
                                    UnityEngine.Debug.LogError("quamezoLauncher_Version is different from Launcher Version on database, so updating launcher");

                                    // run launcher Updater and nimish launcher
                                    LaunchUpdater(manifestUrl);
                                }
                            }
                            else
                            {
                                UnityEngine.Debug.LogError("Version of launcher from backend is null or empty");

                                CarryOnNormalLauncherBehavior();
                            }
                        }
                        else
                        {
                            UnityEngine.Debug.LogError("String quamezoLauncher_Version is null or empty, so updating launcher");

                            // do updateLauncher
                            LaunchUpdater(manifestUrl);
                        }
                    }).Catch(delegate (Exception ex)
                    {
                        // Backend errors never block startup; the launcher simply runs its current
                        // version.
                        UnityEngine.Debug.LogError("Error on getting Launcher version on database: " + ex.Message);

                        CarryOnNormalLauncherBehavior();
                    });
                }
            }
            else
            {
                UnityEngine.Debug.Log("Launcher could not find Configuration folder in StreamingAssets");

                launcherVersionText.GetComponent<LocalizeStringEvent>().StringReference = new LocalizedString("LauncherUITexts", "LauncherVersionNotFound");

                CarryOnNormalLauncherBehavior();
            }
        }
    }

    /// <summary>
    /// Starts the updater with this process id so it can wait for the launcher to exit, then quits.
    /// Quit happens even when the start throws; when the updater exe is missing the launcher carries
    /// on without updating.
    /// </summary>
    private void LaunchUpdater(string manifestUrl)
    {
        // Must be the same path InstallMelvoVexInAppData extracts to, or the launcher carries on
        // without updating.
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        string updaterExe = Path.Combine(
            localAppData,
            "Quamezo-LauncherUpdater",
            "Quamezo-LauncherUpdater.exe"
        );

        string targetLauncherFolder = GetTargetLauncherFolder();
        string currentLauncherFolder = GetLauncherInstallFolder();

        string currentLanguageCode = LocalizationSettings.SelectedLocale.Identifier.Code;
        // Launch updater
        // The updater will wait for this process to exit.
        if (!System.IO.File.Exists(updaterExe))
        {
            UnityEngine.Debug.LogError($"Updater not found: {updaterExe}");
            CarryOnNormalLauncherBehavior();
            return;
        }

        UnityEngine.Debug.Log("LauncherUpdater launching with: " + $"manifestUrl = {manifestUrl} " + $"--install-dir = {targetLauncherFolder} " + $"--current-dir = {currentLauncherFolder} " + $"--pid = {Process.GetCurrentProcess().Id} " + $"--lang = {currentLanguageCode}");

        try
        {
            UnityEngine.Debug.LogError("updaterExe = " + updaterExe);
            UnityEngine.Debug.LogError(string.Format("File.Exists = {0}", File.Exists(updaterExe)));
            // Paths are wrapped in quotes so folders with spaces stay single arguments; in the
            // verbatim string each doubled quote emits one quote character.
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = updaterExe,

                Arguments =
                $@"--migration false --manifest ""{manifestUrl}"" --install-dir ""{targetLauncherFolder}"" --current-dir ""{currentLauncherFolder}"" --app-exe ""Quamezo-Launcher.exe"" " + $"--pid {Process.GetCurrentProcess().Id} " + $"--lang {currentLanguageCode}",

                UseShellExecute = true
            });

            // With UseShellExecute, Process.Start can return null even when something was started,
            // so the id is logged only when a process object exists.
            UnityEngine.Debug.LogError("Process.Start returned " + (process == null ? "NULL" : process.Id.ToString()));
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError(ex);
        }

        Application.Quit();
    }

    private static bool VerifySha256(string filePath, string expectedSha256)
    {
        // A missing expected hash fails verification rather than skipping it, so the manifest must
        // always carry one.
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            UnityEngine.Debug.LogError("Expected SHA256 is null or empty.");
            return false;
        }

        try
        {
            using (FileStream stream = File.OpenRead(filePath))
            using (SHA256 sha256 = SHA256.Create())
            {
                // BitConverter yields dash-separated pairs: bytes AB 01 give "AB-01", which
                // becomes "AB01".
                string actualSha256 = BitConverter
                    .ToString(sha256.ComputeHash(stream))
                    .Replace("-", "")
                    .ToUpperInvariant();

                // The expected value is normalized the same way, so dashed, padded or lower-case
                // manifest hashes still match.
                string expectedNormalized = expectedSha256
                    .Replace("-", "")
                    .Trim()
                    .ToUpperInvariant();

                UnityEngine.Debug.Log("LauncherUpdater SHA256 expected: " + expectedNormalized);
                UnityEngine.Debug.Log("LauncherUpdater SHA256 actual:   " + actualSha256);

                return string.Equals(
                    actualSha256,
                    expectedNormalized,
                    StringComparison.OrdinalIgnoreCase
                );
            }
        }
        catch (Exception ex)
        {
            // Any read or hash error counts as a mismatch, and the caller abandons the install.
            UnityEngine.Debug.LogError(string.Format(
                "Failed to calculate LauncherUpdater SHA256: {0}",
                ex));

            return false;
        }
    }

    private void ShowInstallerRequiredPanel()
    {
        // Without the panel a legacy install simply stops, since StartupSequence has already
        // ended.
        if (installerRequiredPanel == null)
        {
            UnityEngine.Debug.LogError("Installer required panel is not assigned.");
            return;
        }

        installerRequiredPanel.SetActive(true);
    }

    public void OnClickDownloadInstaller()
    {
        // The download page opens first, so the user gets it even when removal is refused and the
        // launcher stays open.
        Application.OpenURL(InstallerDownloadUrl);

        // The launcher quits only once the cleanup script is running; the script waits for this
        // process to end before deleting its folder.
        if (!ScheduleLegacyInstallationRemoval())
        {
            return;
        }

        Application.Quit();
    }

    private bool ScheduleLegacyInstallationRemoval()
    {
        // Same normalization as IsLegacyInstallation, so the guard below judges the same folder
        // that check did.
        string launcherFolder = Path.GetFullPath(GetLauncherInstallFolder())
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // The guard runs before any file is written, so a refused folder leaves nothing behind in
        // temp.
        if (!IsSafeLegacyLauncherFolder(launcherFolder))
        {
            UnityEngine.Debug.LogError("Legacy installation removal refused for folder: '" + launcherFolder + "'");
            return false;
        }

        int launcherProcessId = Process.GetCurrentProcess().Id;
        // A fresh GUID in N format (32 hex digits, no dashes) gives each run its own script name
        // in the temp folder.
        string cleanupScript = Path.Combine(
            Path.GetTempPath(),
            string.Format("RemoveQuamezoLegacy_{0:N}.cmd", Guid.NewGuid())
        );

        // The script checks once a second whether tasklist still lists this process id (find sets
        // errorlevel 0 on a hit). When the id is gone, it deletes the folder tree quietly and then
        // deletes itself through %~f0.
        string scriptContents =
            "@echo off\r\n" +
            "setlocal\r\n" +
            ":wait\r\n" +
            string.Format("tasklist /FI \"PID eq {0}\" 2>NUL | find \"{1}\" >NUL\r\n", launcherProcessId, launcherProcessId) +
            "if not errorlevel 1 (\r\n" +
            "    timeout /t 1 /nobreak >NUL\r\n" +
            "    goto wait\r\n" +
            ")\r\n" +
            "rmdir /s /q \"" + launcherFolder + "\"\r\n" +
            "del \"%~f0\"\r\n";

        File.WriteAllText(cleanupScript, scriptContents, System.Text.Encoding.Default);

        // cmd /c strips the outermost pair of quotes, so the doubled quotes leave the script path
        // quoted once; no console window is shown.
        Process cleanupProcess = Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = "/c \"\"" + cleanupScript + "\"\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        });

        // Returns true as soon as the start call returns; whether the script later succeeds is not
        // checked.
        return true;
    }

    /// <summary>
    /// Deletion is allowed only for an existing folder named "Quamezo-Launcher" that is not a
    /// drive root and is exactly the folder of the running executable.
    /// </summary>
    private bool IsSafeLegacyLauncherFolder(string launcherFolder)
    {
        // Blank or nonexistent paths are refused before any name check.
        if (string.IsNullOrWhiteSpace(launcherFolder) || !Directory.Exists(launcherFolder))
        {
            return false;
        }

        // Only the last path segment is compared, case-insensitively.
        if (!new DirectoryInfo(launcherFolder).Name.Equals("Quamezo-Launcher", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // GetPathRoot of C:\Apps\Folder is C:\, trimmed to C:, so a drive root itself can never
        // pass.
        string rootFolder = Path.GetPathRoot(launcherFolder)?
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.IsNullOrEmpty(rootFolder) || launcherFolder.Equals(rootFolder, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // La suppression est limitée au répertoire exact de l'exécutable encore en cours d'exécution.
        string currentProcessFile = Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(currentProcessFile))
        {
            return false;
        }

        string currentProcessFolder = Path.GetFullPath(Path.GetDirectoryName(currentProcessFile))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // The folder must equal the running exe's folder after the same trimming, so a path that
        // differs in any segment is refused.
        return launcherFolder.Equals(currentProcessFolder, StringComparison.OrdinalIgnoreCase);
    }

    private void CarryOnNormalLauncherBehavior()
    {
        // The app's location decides where its version is read: the LocalApplicationData folder
        // when it exists, otherwise the Latest build folder beside the launcher.
        string quamezoDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quamezo");
        
        if (Directory.Exists(quamezoDataDir))
        {
            // Quamezo exe is located on LocalAppData
            FetchAppVersion("QuamezoAppData");
        }
        else
        {
            // Quamezo exe is located on BuildFolder
            FetchAppVersion("Latest");
        }

        // The lookup is asynchronous and CheckNetwork starts right away, so the first animation
        // frames may show only the dots.
        LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LauncherUITexts", "CheckingNetwork").Completed += (op2) =>
        {
            checkingNetworkString = op2.Result;
        };

        CheckNetwork();
    }

    /// <summary>
    /// Matches ProcessName exactly and case-sensitively, without the .exe extension. Processes
    /// whose properties throw, e.g. on access denial or exit during the scan, are skipped.
    /// </summary>
    private bool IsAlreadyRunning(string processName)
    {
        Process[] processes = Process.GetProcesses();

        bool accessExceptionFound = false;

        foreach (Process p in processes)
        {
            try
            {
                // HasExited can throw for processes of other users, so each check is wrapped in
                // its own try.
                if (!p.HasExited && p.ProcessName.Equals(processName))
                {
                    return true;
                }
            }
            catch
            {
                accessExceptionFound = true;
            }
        }
        return false;
    }

    public void CheckNetwork()
    {
        // The canvas hosts the loading animation while the probe runs.
        canvasPopup.SetActive(true);

        StartCoroutine(CheckConnectionToRallevioWebSite(delegate (bool isConnected, long errorCode, string errorMsg)
        {
            if (isConnected)
            {
                UnityEngine.Debug.LogError("Connection to Rallevio.example works: " + isConnected);

                canvasPopup.SetActive(false);

                // The launch button appears only after a successful probe; its label is filled in
                // asynchronously below.
                LaunchQuamezo.Instance.launchLatestButton.gameObject.SetActive(true);


                // When the app is already running, the label warns instead of offering launch, but
                // the button stays active.
                if (IsAlreadyRunning("Quamezo"))
                {
                    var locMessage = LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LauncherUITexts", "QuamezoAlreadyRunning");

                    locMessage.Completed += (op2) =>
                    {
                        LaunchQuamezo.Instance.launchLatestButtonText.text = op2.Result;
                    };
                }
                else
                {
                    var locMessage = LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LauncherUITexts", "LaunchQuamezo");

                    locMessage.Completed += (op) =>
                    {
                        LaunchQuamezo.Instance.launchLatestButtonText.text = op.Result;
                    };
                }

                // UI initialization happens only after a working connection; the failure branch
                // never reaches it.
                launcherUI.Init();
            }
            else
            {
                UnityEngine.Debug.LogError("Connection to Rallevio.example doesn't work: " + errorCode + " - " + errorMsg);

                // responseCode is 0 when no HTTP response arrived, e.g. on a DNS or proxy failure;
                // it is narrowed to int for the switch in DisplayError.
                DisplayError(Convert.ToInt32(errorCode), errorMsg);
            }
        }));
    }

    private void FetchAppVersion(string appName)
    {
        // Stays null if the search throws, which skips all reading below once the catch has set
        // the fallback label.
        string[] subfolders = null;
        string appPath = "";
        string targetAppName = "";

        switch (appName)
        {
            case "QuamezoAppData":
                appPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quamezo");
                targetAppName = "/Quamezo_Config.txt";
                break;
            // Strips the launcher's data folder segment from dataPath and appends the build folder
            // path, so this Latest build lives beside the launcher exe.
            case "Latest":
                // This is the path to the build folder
                appPath = Application.dataPath.Replace("/Quamezo-Launcher_Data", string.Empty) + "/QuamezoBuildFolder/Latest";

                targetAppName = "/Quamezo_Config.txt";
                break;
            // Any unrecognized name falls into this branch and reads the launcher's own config.
            case "Launcher":
            default:
                appPath = Application.dataPath;
                targetAppName = "/QuamezoLauncher_Config.txt";
                break;
        }

        try
        {
            subfolders = Directory.GetDirectories(appPath, "StreamingAssets", System.IO.SearchOption.AllDirectories);
        }
        catch (Exception ex)
        {
            // Each app reports a failed search on its own label: the app label for both app
            // locations, the launcher label for Launcher.
            if (appName.Equals("Latest"))
            {
                UnityEngine.Debug.Log("Latest could not find StreamingAssets folder. It is likely Quamezo is not installed. Error = " + ex.ToString());

                quamezoVersionText.GetComponent<LocalizeStringEvent>().StringReference = new LocalizedString("LauncherUITexts", "QuamezoNotInstalled");
            }
            else if (appName.Equals("Launcher"))
            {
                UnityEngine.Debug.Log("Launcher could not find StreamingAssets folder. Error = " + ex.ToString());

                launcherVersionText.GetComponent<LocalizeStringEvent>().StringReference = new LocalizedString("LauncherUITexts", "LauncherVersionNotFound");
            }

            if (appName.Equals("QuamezoAppData"))
            {
                UnityEngine.Debug.Log("Quamezo could not find StreamingAssets folder. It is likely Quamezo is not installed. Error = " + ex.ToString());

                quamezoVersionText.GetComponent<LocalizeStringEvent>().StringReference = new LocalizedString("LauncherUITexts", "QuamezoNotInstalled");
            }
        }

        if (subfolders != null && subfolders.Length > 0)
        {
            // As in CheckLauncherVersionForUpdate, the first StreamingAssets found is used, and
            // its Configuration folder must exist.
            string directoryPath = subfolders[0] + "/" + "Configuration";


            if (Directory.Exists(directoryPath))
            {
                string[] configTexts = File.ReadAllLines(directoryPath + targetAppName);

                bool versionFound = false;

                foreach (var line in configTexts)
                {
                    if (line.Contains("AppVersion ="))
                    {
                        // Substring(13) takes the value after "AppVersion = "; both app locations
                        // store into the same field and label.
                        UnityEngine.Debug.Log("quamezo_" + appName + "_Version = " + line.Substring(13));

                        switch (appName)
                        {
                            case "QuamezoAppData":
                                quamezo_Latest_Version = line.Substring(13);

                                // Reset the localized reference once you want user to
                                // be able to change language anytime
                                quamezoVersionText.GetComponent<LocalizeStringEvent>().StringReference = null;

                                quamezoVersionText.text = "<b>Quamezo - </b>" + quamezo_Latest_Version;

                                versionFound = true;
                                break;
                            case "Latest":
                                quamezo_Latest_Version = line.Substring(13);

                                // Reset the localized reference once you want user to
                                // be able to change language anytime
                                quamezoVersionText.GetComponent<LocalizeStringEvent>().StringReference = null;

                                quamezoVersionText.text = "<b>Quamezo - </b>" + quamezo_Latest_Version;

                                versionFound = true;
                                break;
                            case "Launcher":
                            default:
                                launcher_Version = line.Substring(13);

                                // Reset the localized reference once you want user to
                                // be able to change language anytime
                                launcherVersionText.GetComponent<LocalizeStringEvent>().StringReference = null;

                                launcherVersionText.text = "<b>Launcher - </b>" + launcher_Version;

                                versionFound = true;
                                break;
                        }

                        // Stops at the first key line, so later duplicates are ignored.
                        break;
                    }
                }

                // A config without the key line is reported the same way as a missing folder.
                if (!versionFound)
                {
                    if (appName.Equals("Latest") || appName.Equals("QuamezoAppData"))
                    {
                        quamezoVersionText.GetComponent<LocalizeStringEvent>().StringReference = new LocalizedString("LauncherUITexts", "QuamezoNotInstalled");
                    }
                    else if (appName.Equals("Launcher"))
                    {
                        launcherVersionText.GetComponent<LocalizeStringEvent>().StringReference = new LocalizedString("LauncherUITexts", "LauncherVersionNotFound");
                    }
                }
            }
            else
            {
                UnityEngine.Debug.Log("Launcher could not find Configuration folder for " + appName + " in StreamingAssets");

                if (appName.Equals("Latest") || appName.Equals("QuamezoAppData"))
                {
                    quamezoVersionText.GetComponent<LocalizeStringEvent>().StringReference = new LocalizedString("LauncherUITexts", "QuamezoNotInstalled");
                }
                else if (appName.Equals("Launcher"))
                {
                    launcherVersionText.GetComponent<LocalizeStringEvent>().StringReference = new LocalizedString("LauncherUITexts", "LauncherVersionNotFound");
                }
            }
        }
    }

    IEnumerator CheckConnectionToRallevioWebSite(System.Action<bool, long, string> action)
    {
        // Plain GET of the site root; any network or HTTP error counts as no connection.
        UnityWebRequest webRequest = UnityWebRequest.Get("https://Rallevio.example");

        UnityWebRequestAsyncOperation op = webRequest.SendWebRequest();

        // isDone is checked only between full cycles of four 0.4 s waits, so the result is
        // reported up to about 1.6 s after the request ends. Realtime waits ignore Time.timeScale.
        while (!op.isDone)
        {
            loadingMessage.text = checkingNetworkString;
            yield return new WaitForSecondsRealtime(0.4f);
            loadingMessage.text = checkingNetworkString + " .";
            yield return new WaitForSecondsRealtime(0.4f);
            loadingMessage.text = checkingNetworkString + " ..";
            yield return new WaitForSecondsRealtime(0.4f);
            loadingMessage.text = checkingNetworkString + " ...";
            yield return new WaitForSecondsRealtime(0.4f);
        }

        // This method never reactivates the loading text, so a repeated probe runs without a
        // visible animation.
        loadingMessage.gameObject.SetActive(false);

        // UnityWebRequest sets error for HTTP error statuses as well as connection failures, so a
        // 503 lands here with responseCode 503.
        if (webRequest.error != null)
        {
            action(false, webRequest.responseCode, webRequest.error);
        }
        else
        {
            action(true, webRequest.responseCode, string.Empty);
        }

        // Disposed by hand because the request is not in a using block; the callback has already
        // read its fields.
        webRequest.Dispose();
    }

    private void DisplayError(int errorCode, string errorMsg)
    {
        UnityEngine.Debug.LogError("Error network: " + errorCode + " - " + errorMsg);

        panelPopup.SetActive(true);

        // The raw error text is shown first; the localized lookups below append to it or replace
        // it when they complete.
        errorMessage.text = errorMsg;

        canvasPopup.SetActive(true);

        // Hidden by default and shown only in the proxy-related cases below.
        proxyButton.gameObject.SetActive(false);

        switch (errorCode)
        {
            // Proxy and gateway codes append a settings hint and offer the proxy button.
            case 407:
            case 502:
            case 526:
                LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LauncherUITexts", "PleaseCheckSettingsOrContactCIO").Completed += (op) =>
                {
                    errorMessage.text += op.Result;
                };
                proxyButton.gameObject.SetActive(true);
                break;
            // Server-side codes replace the raw text with a localized message instead of appending
            // to it.
            case 500:
            case 503:
                LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LauncherUITexts", "SorryIssueWithOurServer").Completed += (op) =>
                {
                    errorMessage.text = op.Result;
                };
                break;
        }

        // Matched by the message text whatever the code, so a proxy failure with no HTTP status
        // still gets the hint and button.
        if (errorMsg.Contains("Cannot resolve proxy"))
        {
            LocalizationSettings.StringDatabase.GetLocalizedStringAsync("LauncherUITexts", "PleaseCheckSettingsOrContactCIO").Completed += (op) =>
            {
                errorMessage.text += op.Result;
            };
            proxyButton.gameObject.SetActive(true);
        }
    }
}
