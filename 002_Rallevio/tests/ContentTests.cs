// L5 to L12 and L14: the launcher's content once the example's scene has met the site.
using System.Reflection;
using Rallevio.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using Xunit;

/// <summary>
/// The helpers below drive the UI through its components and the Host screen dump rather than
/// through input events.
/// </summary>
public class ContentTests : LauncherTest
{
    /// <summary>
    /// Transform.Find gives null for a missing child, so a wrong name ends in a
    /// NullReferenceException instead of a failed assertion.
    /// </summary>
    T Get<T>(Transform t, string name) => t.Find(name).GetComponent<T>();
    /// <summary>
    /// This invokes onClick directly, so listeners run even if the button is not interactable or is
    /// covered by another object.
    /// </summary>
    static void Click(Component c) => c.GetComponent<Button>().onClick.Invoke();
    /// <summary>
    /// Passing null means read only, so this helper cannot set a field to null.
    /// </summary>
    static object Field(object o, string name, object value = null)
    {
        // Only fields declared on the object's own runtime type are found. A misspelled name or a
        // base-class field leaves f null and throws.
        FieldInfo f = o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        if (value != null) f.SetValue(o, value);
        return f.GetValue(o);
    }
    /// <summary>The content objects shown under the content area.</summary>
    static string[] Shown => Screen.Split('\n').Where(l => l.StartsWith("      TabContent_")).ToArray();
    /// <summary>
    /// Tab contents are created in tab order, so child i is the content of tab i. Later tests rely
    /// on this when they check Content(3) as the form.
    /// </summary>
    Transform Content(int i) => Scene.TabContent.GetChild(i);
    void OpenTab(int i) => Click(Scene.UI.tabs[i].transform);

    [Fact]
    public async Task L5_Language_SavedChoiceAppliedAndDropdownChangeReloads()
    {
        await Start();
        // No frame has run since Start, so the launcher reads this saved choice on its first
        // frame.
        PlayerPrefs.SetString("SetLanguage", "en");
        // English is dropdown 1, language id 2 (the data's "2" tabs).
        Assert.True(Run(() => Screen.Contains("Text_TabTitle \"NEWS\"")));
        Assert.Contains("Dropdown_Language \"1\"", Screen);
        Assert.Contains("Text \"Launch Quamezo\"", Screen);
        Assert.Contains("Text_QuamezoVersion \"Quamezo is not installed\"", Screen);

        // The logs are emptied so that the langID and video lines checked below can only come from
        // the reload that the dropdown change triggers.
        lock (Host.Logs) Host.Logs.Clear();
        // The saved preference and the version text are asserted without running frames, so the
        // change must apply synchronously. Only the tabs and medias need frames to reload.
        Scene.Language.value = 0;
        Assert.Equal("fr", PlayerPrefs.GetString("SetLanguage", null));
        Assert.Contains("Text_QuamezoVersion \"Quamezo n'est pas installé\"", Screen);
        Assert.True(RunUntilTabsShown());
        Assert.True(Logged("langID = 1") && Logged("trailer-fr.mp4 --> video"));
    }

    [Fact]
    public async Task L6_Tabs_ButtonsFirstOpenClickSwitchesArrowsAndContentKinds()
    {
        await Start();
        Assert.True(RunUntilTabsShown());
        // TabButton, TabSeparator, ...
        Assert.Equal("BSBSBSBSB", string.Concat(Scene.TabBar.Cast<Transform>().Select(t => t.name[3])));
        Assert.Equal(["Actualités", "Liens", "Tutoriels", "Contact", "Proxy"], Scene.UI.tabs.Select(t => t.GetComponentInChildren<TextMeshProUGUI>().text));
        Assert.Equal(["      TabContent_TextOnly(Clone)"], Shown);
        Assert.Contains("Bienvenue dans Quamezo.\nLa version", Content(0).gameObject.GetComponentInChildren<TextMeshProUGUI>().text);
        // A green of 0.6 marks the open tab. Other tabs are Color.gray, whose channels are all
        // 0.5.
        Assert.Equal(0.6f, Scene.UI.tabs[0].GetComponent<Image>().color.g);
        // 5 buttons of 150 and 4 separators of 2 outgrow the 700 mask: arrows, mask inset 20 and 22.
        Assert.Contains("    Tab_Previous\n    Tab_SeparatorAfterPrevious\n    Tab_Mask", Screen);
        Assert.Contains("    Tab_SeparatorBeforeNext\n    Tab_Next\n", Screen);
        // The tabs need 5 × 150 + 4 × 2 = 758, which is more than 700. The arrows then take their
        // insets, leaving 700 − 20 − 22 = 658 for the mask.
        Assert.Equal(658, ((RectTransform)Scene.TabBar.parent.parent).rect.width);

        OpenTab(1);
        // Link entries are fetched from the backend after the click, so the test waits for one to
        // appear before checking the title and highlight.
        Assert.True(Run(() => Screen.Contains("SingleLink(Clone) \"Notes de version\"")));
        Assert.Contains("Text_TabTitle \"LIENS\"", Screen);
        Assert.Equal(["      TabContent_Link(Clone)"], Shown);
        Assert.Equal(Color.gray, Scene.UI.tabs[0].GetComponent<Image>().color);
        Assert.Equal(0.6f, Scene.UI.tabs[1].GetComponent<Image>().color.g);
        Assert.Equal(80, ((RectTransform)Content(1)).sizeDelta.y);

        OpenTab(2);
        Assert.True(Run(() => Screen.Contains("Text (TMP)_TutoContent \"Utiliser le launcher derrière un proxy.\"")));
        Assert.Equal(160, ((RectTransform)Content(2)).sizeDelta.y);
        OpenTab(3);
        Assert.Equal(["      TabContent_Form(Clone)"], Shown);
        OpenTab(4);
        Assert.Contains("Text_TabTitle \"PROXY\"", Screen);
        Assert.Equal(["      TabContent_Proxy(Clone)"], Shown);
    }

    /// <summary>
    /// The extra map entries go ahead of the ones Start set. A caller's map must therefore end with
    /// its own semicolon. It is set before any frame runs, so the launcher's first requests already
    /// use it.
    /// </summary>
    async Task<Transform> StartOnForm(string map = "")
    {
        await Start();
        Environment.SetEnvironmentVariable("UNITY_STUB_URL_MAP", map + Environment.GetEnvironmentVariable("UNITY_STUB_URL_MAP"));
        Assert.True(RunUntilTabsShown());
        OpenTab(3);
        return Content(3);
    }

    void Send(Transform form, string email)
    {
        // The Email input gets the given address, and each other input gets its field name
        // followed by " text". The expected JSON below is built from those values.
        foreach (string f in new[] { "Name", "Email", "Title", "Message" })
            Get<TMP_InputField>(form, "Input_" + f).text = f == "Email" ? email : f + " text";
        Click(form.Find("Button_Send"));
    }

    [Fact]
    public async Task L7_ContactForm_ShowsContactsAndSendsTheMessage()
    {
        Transform form = await StartOnForm();
        Assert.True(Run(() => Screen.Contains("Text_ContactEmail2 \"ventes@quamezo.example\"")));
        Assert.Contains("Text_ContactName \"Alex Martin\"", Screen);

        Send(form, "jo@example.org");
        Assert.True(Run(() => Logged("Message sent to contact")));
        // Start deleted the messages file, so exactly one line means exactly one message reached
        // the backend. lang is 1, French's id, because no language was saved.
        Assert.Equal("{\"name\":\"Name text\",\"email\":\"jo@example.org\",\"title\":\"Title text\",\"content\":\"Message text\",\"lang\":1}\n",
            File.ReadAllText(MessagesFile));
        // The inputs are emptied only in the success callback. The refused-message test checks
        // that they keep their text.
        Assert.Equal("", Get<TMP_InputField>(form, "Input_Message").text);
    }

    [Fact]
    public async Task L7_ContactForm_PlaceholdersWhenContactsFailAndRefusedMessageLogged()
    {
        // The contacts request is redirected to port 9, where nothing answers, so the form keeps
        // the placeholder texts it starts with.
        Transform form = await StartOnForm("http://127.0.0.1:5080/launcher/parameters/contacts=http://127.0.0.1:9;");
        Assert.True(Run(() => Screen.Contains("Text_ContactName \"Jane DOE\"")));
        Assert.Contains("Text_ContactWebsite \"www.vendor.example\"", Screen);

        // An empty email is refused by the backend with 400. The error is logged, no file is
        // written, and the inputs are left as typed.
        Send(form, "");
        Assert.True(Run(() => Logged("Error on sending message to contact: HTTP/1.1 400")));
        Assert.False(File.Exists(MessagesFile));
        Assert.Equal("Message text", Get<TMP_InputField>(form, "Input_Message").text);
    }

    [Fact]
    public async Task L8_Medias_SlidesInOrderImagesLoadedOneShownDotsFollow()
    {
        // The backend answers out of ui_order: 2, 0, 1.
        var medias = Data["medias"]["1"].AsArray();
        // Moving the last media to the front turns an order of 0, 1, 2 into 2, 0, 1. The slides
        // asserted below come back in 0, 1, 2 order, so they are sorted by ui_order and not kept
        // in arrival order.
        var last = medias[2];
        medias.RemoveAt(2);
        medias.Insert(0, last);
        await Start();
        // A half-second slide keeps the next slide within the three seconds waited below. The
        // boxed value must be a float to match the field's type.
        Field(Scene.Medias.GetComponent<MediaSlideshow>(), "slideDuration", 0.5f);
        Assert.True(Run(() => Screen.Contains("Dot(Clone)")));
        // The last child of the media area is left out because it is not a slide. The dots are
        // looked up by name further down.
        Transform[] slides = Scene.Medias.Cast<Transform>().SkipLast(1).ToArray();
        Assert.Equal(["Slide_Image(Clone)", "Slide_Video(Clone)", "Slide_Image(Clone)"], slides.Select(s => s.name));
        // The video slide has no MediaImageData, so its null is dropped by OfType, leaving the two
        // image ids.
        Assert.Equal([1, 3], slides.Select(s => s.GetComponent<MediaImageData>()?.id).OfType<int>());
        Assert.Equal([true, true, false], slides.Select(s => s.Find("Icone_Clickable").gameObject.activeSelf));
        foreach (Transform s in new[] { slides[0], slides[2] })
            Assert.True(s.GetComponent<Image>().sprite != null && !s.Find("Image_Loader").gameObject.activeSelf);
        Image[] dots = Scene.Medias.Find("Panel_Dots").Cast<Transform>().Select(d => d.GetComponent<Image>()).ToArray();
        Assert.Equal([true, false, false], slides.Select(s => s.gameObject.activeSelf));
        Assert.Equal([Color.white, Color.gray, Color.gray], dots.Select(d => d.color));

        // The wait is capped at three seconds, so a slideshow that stalls fails here instead of
        // after the default fifteen.
        Assert.True(Run(() => slides[1].gameObject.activeSelf, 3));
        Assert.Equal([false, true, false], slides.Select(s => s.gameObject.activeSelf));
        Assert.Equal([Color.gray, Color.white, Color.gray], dots.Select(d => d.color));
        Assert.Equal("https://quamezo.example/media/trailer-fr.mp4", slides[1].GetComponent<VideoPlayer>().url);
        Assert.True(slides[1].GetComponent<VideoPlayer>().isPlaying);
    }

    [Fact]
    public async Task L9_LinkEntryAndSlideOpenTheirUrl()
    {
        await Start();
        Assert.True(RunUntilTabsShown());
        OpenTab(1);
        // Child 1 is the link entry, and child 0 of the media area is the first slide. OpenedUrls
        // records the opened URLs in click order.
        Assert.True(Run(() => Content(1).childCount == 2 && Screen.Contains("Dot(Clone)")));
        Click(Content(1).GetChild(1));
        Click(Scene.Medias.GetChild(0));
        Assert.Equal(["https://quamezo.example/fr/releases", "https://quamezo.example/fr/news"], Host.OpenedUrls);
    }

    /// <summary>A Quamezo.exe that writes its working directory into "ran" beside it.</summary>
    static void Game(string dir)
    {
        // The script writes ran.tmp and then renames it. This way ran only appears once it is
        // complete, so Ran never reads a half-written file.
        Directory.CreateDirectory(dir);
        string exe = Path.Combine(dir, "Quamezo.exe");
        File.WriteAllText(exe, "#!/bin/sh\npwd > ran.tmp && mv ran.tmp ran\n");
        // Without the execute bit the script cannot be started as a process.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// This gives null until the script has run, which keeps the Run conditions below false until
    /// then.
    /// </summary>
    static string Ran(string dir) => File.Exists(Path.Combine(dir, "ran")) ? File.ReadAllText(Path.Combine(dir, "ran")).Trim() : null;

    [Fact]
    public async Task L10_Launch_StartsQuamezoFromLocalAppDataElseTheBuildFolder()
    {
        await Start();
        Assert.True(Run(() => Screen.Contains("Text \"Lancer Quamezo\"")));
        string build = Path.Combine(LocalAppData, "Quamezo-Launcher", "QuamezoBuildFolder", "Latest"), local = Path.Combine(LocalAppData, "Quamezo");
        Click(LaunchQuamezo.Instance.launchLatestButton);
        // With no game installed anywhere, the failure names the build-folder path. That path is
        // the one tried when LocalAppData has no game.
        Assert.True(Logged("Could not start Quamezo '" + build + "/Quamezo.exe'"));

        Game(build);
        Click(LaunchQuamezo.Instance.launchLatestButton);
        // Ran equals the folder, which shows the game was started with its own folder as its
        // working directory.
        Assert.True(Run(() => Ran(build) == build, 5));
        Game(local);
        Click(LaunchQuamezo.Instance.launchLatestButton);
        // Both folders now hold a game, and the LocalAppData one is the one started, so it takes
        // precedence over the build folder.
        Assert.True(Run(() => Ran(local) == local, 5));
    }

    /// <summary>
    /// The proxy button is a private field of the update manager, so it is read by reflection.
    /// </summary>
    Button ProxyButton => (Button)Field(Scene.UpdateManager, "proxyButton");

    [Fact]
    public async Task L11_ProxyButton_OpensTheProxyTabAndHidesLaunch()
    {
        await Start();
        Assert.True(RunUntilTabsShown());
        Assert.Contains("Button_Launch\n", Screen);
        Click(ProxyButton);
        Assert.Equal(["      TabContent_Proxy(Clone)"], Shown);
        // Opening the proxy tab this way still leaves all five tab contents under the content
        // area. Only the proxy content is shown.
        Assert.Equal(5, Scene.TabContent.childCount);
        Assert.DoesNotContain("Button_Launch\n", Screen);
    }

    [Fact]
    public async Task L11_ProxyButton_WithoutTabs_ShowsAProxyPanel()
    {
        // A 502 from the site page stops the tabs from loading. StartupTests shows that this
        // status is also the one that brings up the proxy button.
        Data["siteStatus"] = 502;
        await Start();
        Assert.True(Run(() => Screen.Contains("Button_Proxy")));
        Assert.Empty(Shown);
        Click(ProxyButton);
        Assert.Equal(["      TabContent_Proxy(Clone)"], Shown);
        Assert.Contains("Text_Proxy \"Behind a proxy", Screen);
    }

    [Fact]
    public async Task L12_Exit_Quits()
    {
        await Start();
        Assert.True(RunUntilTabsShown());
        Click(Scene.Language.transform.parent.Find("Button_Exit"));
        Assert.True(Host.QuitRequested);
    }

    [Fact]
    public async Task L14_RotateObject_TurnsTheImageLoaderEachFrame()
    {
        // The first image can't be downloaded: its slide keeps its loader.
        Data["medias"]["1"][0]["location"] = "missing.png";
        // Start runs after Data is changed, because Start writes Data into the file the backend
        // reads.
        await Start();
        Assert.True(Run(() => Screen.Contains("Image_Loader")));
        Transform loader = Scene.Medias.GetChild(0).Find("Image_Loader");
        for (int i = 0; i < 5; i++)
        {
            float z = loader.localEulerAngles.z;
            // Sleeping 20 ms keeps each frame's deltaTime above 0.015, so every frame turns the
            // loader measurably.
            Thread.Sleep(20);
            Host.RunFrame();
            Assert.True(Time.deltaTime > 0.015);
            // The loader turns 180 degrees per second, wrapped into 0 to 360. For example, a
            // deltaTime of 0.02 adds 3.6 degrees, and 358 becomes 1.6.
            Assert.Equal((z + 180 * Time.deltaTime) % 360, loader.localEulerAngles.z, 3);
            // Euler angles are never negative, so a sum of zero means neither x nor y moved.
            Assert.Equal(0, loader.localEulerAngles.x + loader.localEulerAngles.y);
        }
    }
}
