using System;
using System.Diagnostics;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Launch button's script: starts Quamezo from the folder whose version the launcher shows.
/// Put it on an object that is active at start, since the button itself starts hidden.
/// </summary>
public class LaunchQuamezo : MonoBehaviour
{
    public static LaunchQuamezo Instance { get; private set; }

    public Button launchLatestButton;
    public TextMeshProUGUI launchLatestButtonText;

    private void Awake()
    {
        Instance = this;
        launchLatestButton.onClick.AddListener(OnClickLaunch);
    }

    /// <summary>
    /// Same folders as LauncherUpdateManager.FetchAppVersion: LocalAppData/Quamezo when it exists,
    /// else the build folder beside the launcher. A failed start is logged, the launcher goes on.
    /// </summary>
    public void OnClickLaunch()
    {
        string quamezoFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Quamezo");
        if (!Directory.Exists(quamezoFolder))
        {
            quamezoFolder = Application.dataPath.Replace("/Quamezo-Launcher_Data", string.Empty) + "/QuamezoBuildFolder/Latest";
        }
        string quamezoExe = Path.Combine(quamezoFolder, "Quamezo.exe");

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = quamezoExe,
                WorkingDirectory = quamezoFolder,
                UseShellExecute = false
            });
            UnityEngine.Debug.Log("Quamezo started: " + quamezoExe);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("Could not start Quamezo '" + quamezoExe + "': " + ex.Message);
        }
    }
}
