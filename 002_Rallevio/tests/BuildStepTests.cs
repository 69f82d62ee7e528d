// L13: the editor's build step as the example's --build-step runs it; L15: Backend's calls the launcher does not make.
using System.Text.Json.Nodes;
using Rallevio;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test gets its own scratch folder from LauncherTest, and calls Start to bring up the backend
/// before it talks to it.
/// </summary>
public class BuildStepTests : LauncherTest
{
    /// <summary>The build step with the backend settings' quamezo URL at url.</summary>
    void BuildStep(string url, string version)
    {
        // The shipped BackendSettings.json is copied with only LocalUrl replaced, and written
        // under the scratch folder, so the built Assets folder is never changed.
        string resources = Path.Combine(Scratch, "Resources");
        var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Resources", "BackendSettings.json")));
        settings["LocalUrl"] = url;
        Directory.CreateDirectory(resources);
        File.WriteAllText(Path.Combine(resources, "BackendSettings.json"), settings.ToJsonString());
        Host.Reset(); // unloads the settings loaded before
        // Resources are then read from the scratch folder, so the next settings load sees the
        // rewritten LocalUrl instead of the shipped one.
        Host.ResourcesFolder = resources;
        // Application.version is the value the step publishes and writes. L13 checks it twice: on
        // the server without its dots, and in the config with them.
        Application.version = version;
        LauncherBuildSettings step = ScriptableObject.CreateInstance<LauncherBuildSettings>();
        // The step is invoked directly. The test reads the server right after this call returns,
        // so the update must be complete by then.
        step.updateVersionOnServer = true;
        step.UpdateLauncherVersionOnDatabase();
    }

    [Fact]
    public async Task L13_BuildStep_PublishesTheVersionAndWritesItIntoTheConfig()
    {
        await Start();
        // The built Assets tree is copied into a project folder with its relative paths kept. The
        // working directory is then moved there, because the config checked below is the one under
        // that folder's Assets.
        string project = Path.Combine(Scratch, "002_Rallevio"), cwd = Environment.CurrentDirectory;
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Assets"), "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(project, Path.GetRelativePath(AppContext.BaseDirectory, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string config = Path.Combine(project, "Assets", "StreamingAssets", "Configuration", "QuamezoLauncher_Config.txt");
        // CurrentDirectory is process-wide, so it is restored in the finally block even when an
        // assertion throws. Otherwise later tests would resolve relative paths against the deleted
        // scratch folder.
        Environment.CurrentDirectory = project;
        try
        {
            BuildStep(BackendUrl + "/quamezo/", "2027.01.02.03.04");
            using var http = new HttpClient();
            // Without this header the backend answers the quamezoParameter route with 401, and
            // GetStringAsync would throw.
            http.DefaultRequestHeaders.Add("X-App-Token", "quamezo-local-token");
            JsonNode published = JsonNode.Parse(await http.GetStringAsync(BackendUrl + "/quamezo/quamezoParameter/3"));
            // Parameter 3 holds the launcher version. The published value is the version string
            // with its four dots removed, while the config line keeps the dots.
            Assert.Equal(("LauncherVersion", "202701020304"), ((string)published["name"], (string)published["value"]));
            Assert.Equal(["AppVersion = 2027.01.02.03.04"], File.ReadAllLines(config));

            // An unreachable backend is logged and the config is still written.
            BuildStep("http://127.0.0.1:9/quamezo/", "2027.02.03.04.05");
            // Nothing listens on port 9, so the publish fails and is only logged. The config still
            // holds exactly one line with the new version, which shows the file is rewritten
            // rather than appended to.
            Assert.True(Logged("Error on updating Launcher version on database"));
            Assert.Equal(["AppVersion = 2027.02.03.04.05"], File.ReadAllLines(config));
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
        }
    }

    [Fact]
    public async Task L15_BackendCalls_ReachTheirRoutes()
    {
        await Start();
        // The Then callbacks fill these locals only while Run pumps frames. Until then they stay
        // default, so every value is read only after Run has returned true.
        Backend.QuamezoParameter version = default, previous = default;
        Backend.UpdaterManifest manifest = default;
        Backend.LauncherParameter updater = default;
        Backend.LauncherParameter[] parameters = null;
        Backend.GetQuamezoVersion().Then(x => version = x);
        Backend.GetQuamezoPreviousVersion().Then(x => previous = x);
        Backend.GetQuamezoManifest().Then(x => manifest = x);
        Backend.GetUpdaterVersion().Then(x => updater = x);
        Backend.GetLauncherParametersForLang(1).Then(x => parameters = x);
        Assert.True(Run(() => version.value != null && previous.value != null && manifest.url != null && updater.value != null && parameters != null));
        Assert.Equal(("QuamezoVersion", "202611300000"), (version.name, version.value));
        Assert.Equal("202611150000", previous.value);
        // 64 is the length of a SHA-256 hash in hex: 32 bytes at two characters each.
        Assert.Equal(("202611300000", BackendUrl + "/files/quamezo.zip", 64), (manifest.version, manifest.url, manifest.sha256.Length));
        Assert.Equal("100", updater.value);
        Assert.Equal(("News", "Quamezo 2026.11.30 est disponible."), (parameters.Single().name, parameters.Single().value));
    }
}
