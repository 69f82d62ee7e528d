// Runs the example's scene against the backend stand-in started in-process on its own data, with a scratch
// LocalAppData and temp folder. The stand-ins' world is global, so tests run one at a time.
using System.Text.Json.Nodes;
using BackendStub;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class LauncherTest : IAsyncLifetime
{
    private static readonly string temp = Path.GetTempPath();
    protected readonly string Scratch = Directory.CreateDirectory(Path.Combine(temp, "rallevio-" + Guid.NewGuid())).FullName;
    /// <summary>The backend's data, changed by a test before Start.</summary>
    protected readonly JsonObject Data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json"))).AsObject();
    protected LauncherScene Scene;
    protected string BackendUrl;
    private WebApplication backend;

    protected string LocalAppData => Path.Combine(Scratch, "local");
    protected string UpdaterExe => Path.Combine(LocalAppData, "Quamezo-LauncherUpdater", "Quamezo-LauncherUpdater.exe");
    protected static string Screen => Host.Screen();
    protected static string MessagesFile => Path.Combine(AppContext.BaseDirectory, "messages.jsonl");

    public Task InitializeAsync()
    {
        Directory.CreateDirectory(LocalAppData);
        Directory.CreateDirectory(Path.Combine(Scratch, "tmp"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", LocalAppData);
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Scratch, "tmp"));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts the backend on Data, points the fixed addresses at it, then builds the scene with the launcher's data
    /// folder (by default installed in LocalAppData) as a player build would. Nothing runs before the first frame.
    /// </summary>
    protected async Task Start(string dataPath = null)
    {
        string file = Path.Combine(AppContext.BaseDirectory, "test-data.json");
        File.WriteAllText(file, Data.ToJsonString());
        File.Delete(MessagesFile);
        backend = BackendServer.Build(["--data", file, "--urls", "http://127.0.0.1:0"]);
        await backend.StartAsync();
        BackendUrl = backend.Urls.First();
        Environment.SetEnvironmentVariable("UNITY_STUB_URL_MAP", $"https://Rallevio.example={BackendUrl};http://127.0.0.1:5080={BackendUrl}");
        LauncherScene.Setup(dataPath ?? Path.Combine(LocalAppData, "Quamezo-Launcher", "Quamezo-Launcher_Data"));
        Scene = LauncherScene.Build();
    }

    protected static bool Run(Func<bool> condition, double seconds = 15) => Host.RunUntil(condition, seconds);
    protected static bool Logged(string text) => Host.Logs.Any(line => line.Contains(text));
    /// <summary>Waits until the launcher has met the site and loaded its tabs (the first one's title shows).</summary>
    protected static bool RunUntilTabsShown() => Run(() => Screen.Contains("Text_TabTitle \"ACTUALITÉS\""));

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("UNITY_STUB_URL_MAP", null);
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        if (backend != null)
        {
            await backend.StopAsync();
        }
        Directory.Delete(Scratch, true);
    }
}
