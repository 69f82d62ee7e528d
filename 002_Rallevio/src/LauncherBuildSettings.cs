/*
 * Keeps launcher build settings in a Unity asset and, when asked, sends the app version to the
 * backend and writes it into a launcher config text file. OnEnable copies the backend root URLs
 * into serialized fields for display. UpdateLauncherVersionOnDatabase does nothing unless
 * updateVersionOnServer is set. Otherwise it sends a JSON PUT with an app token header read from a
 * BackendSettings resource and logs the status. After the request, failed or not, it looks for a
 * StreamingAssets folder under Assets and rewrites the AppVersion line of its config file through
 * lineChanger.
 */
using System.Net;
using UnityEngine;

[CreateAssetMenu(fileName ="lBuildSettings",menuName ="LBuildSettings")]
public class LauncherBuildSettings : ScriptableObject
{
    [Header("ReadOnly")]
    [SerializeField]
    private string selectedBackendUrl;
    [SerializeField]
    private string selectedLauncherBackendUrl;
    public bool updateVersionOnServer;

    private void OnEnable()
    {
        // This runs each time the asset is enabled, so the shown URLs follow the current Backend
        // values rather than anything saved in the asset.
        selectedBackendUrl = Rallevio.Backend.RootUrl;
        selectedLauncherBackendUrl = Rallevio.Backend.LauncherRootUrl;
    }

    public void UpdateLauncherVersionOnDatabase()
    {
        if (!updateVersionOnServer) return;

        Debug.Log("[LauncherBuildSettings] Update Launcher version");

        Rallevio.BackendSettings backendSettings = (Rallevio.BackendSettings)Resources.Load("BackendSettings", typeof(Rallevio.BackendSettings));
       
        string backendUrl = Rallevio.Backend.RootUrl;
        string parameterLocation = "quamezoParameter/";
        int backendId = 3;
        // Root, path and id are joined by plain concatenation, so the root must end with a
        // separator for the route to be well formed.
        string routeString = backendUrl + parameterLocation + backendId.ToString();

        // Dots are stripped from the version, so 1.2.3 is sent as 123.
        Rallevio.Backend.QuamezoParameter quamezoParameter = new Rallevio.Backend.QuamezoParameter
        {
            name = "LauncherVersion",
            value = Application.version.Replace(".", "")
        };

        var webRequest = (HttpWebRequest)WebRequest.Create(routeString);
        webRequest.Method = "PUT";
        webRequest.ContentType = "application/json";
        webRequest.Accept = "application/json";
        webRequest.Headers.Add(backendSettings.XAppTokenName, backendSettings.XAppTokenValue);

        string json = JsonUtility.ToJson(quamezoParameter);
        var data = new System.Text.UTF8Encoding().GetBytes(json);
        // This is the byte count of the UTF-8 encoded JSON, not its character count.
        webRequest.ContentLength = data.Length;

        try
        {
            webRequest.GetRequestStream().Write(data, 0, data.Length);
            using (var resp = (HttpWebResponse)webRequest.GetResponse())
            {
                Debug.Log("Publish Response: " + (int)resp.StatusCode + ", " + resp.StatusDescription);

                // Error statuses make GetResponse throw; the catch below logs them.
                if ((int)resp.StatusCode == 200)
                    Debug.Log("[LauncherBuildSettings] Update Launcher version on database");
            }
        }
        catch (System.Exception e)
        {
            Debug.LogError($"[QuamezoBuildSettings] Error on updating Launcher version on database: {e}");
        }

        string[] folders = null;
        string location = System.Environment.CurrentDirectory + "/Assets";
        string textFileLocation = @"/QuamezoLauncher_Config.txt";

        try
        {
            // The search is recursive, and only the first match is used. If the search throws,
            // folders stays null and the file step is skipped.
            folders = System.IO.Directory.GetDirectories(location, "StreamingAssets", System.IO.SearchOption.AllDirectories);
        }
        catch (System.Exception exc)
        {
            Debug.Log("Could not find StreamingAssets folder. Error = " + exc);
        }

        if (folders != null && folders.Length > 0)
        {
            string configuratonPath = folders[0] + "/Configuration";
            if (System.IO.Directory.Exists(configuratonPath))
            {
                string[] lines = System.IO.File.ReadAllLines(configuratonPath + textFileLocation);
                bool lineFound = false;
                int lineOfInterest = 0;

                for (int i = 0; i < lines.Length; i++)
                {
                    // Only the first line containing the marker is replaced. It is a substring
                    // test, so other text may come before the marker on that line.
                    if (lines[i].Contains("AppVersion ="))
                    {
                        lineFound = true;
                        lineOfInterest = i;
                        break;
                    }
                }

                if (lineFound)
                {
                    // The full dotted version is written here, unlike the stripped form sent to
                    // the server.
                    string newLine = "AppVersion = " + Application.version;
                    lineChanger(newLine, configuratonPath + textFileLocation, lineOfInterest);
                    Debug.Log("QuamezoLauncher_Config.txt has been updated with AppVersion = " + newLine);
                }
                else
                    Debug.Log("Launcher could not find line for version in text file in Configuration folder in StreamingAssets");

            }
            else
            {
                Debug.Log("Launcher could not find Configuration folder in StreamingAssets");
            }
        }
    }

    /// <summary>
    /// Rereads the file and writes every line back with only lineToEdit replaced. lineToEdit must
    /// be a valid index in the file as read here.
    /// </summary>
    private void lineChanger(string newText, string filePath, int lineToEdit)
    {
        string[] arrLine = System.IO.File.ReadAllLines(filePath);
        arrLine[lineToEdit] = newText;
        System.IO.File.WriteAllLines(filePath, arrLine);
    }
}
