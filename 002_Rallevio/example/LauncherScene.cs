// Unity's part of the launcher scene, which is not written here as a scene file: the objects the scripts look up or
// are wired to, the prefab templates LauncherUI instantiates, and their serialized fields set as the scene would.
using System;
using System.IO;
using System.Reflection;
using Rallevio.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.Localization.Components;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// Wires the launcher's components in code and keeps the pieces that tests drive.
/// </summary>
public sealed class LauncherScene
{
    /// <summary>The player build's version (Unity's bundle version), as the shipped config file holds it.</summary>
    public const string Version = "2026.12.01.09.00";

    public LauncherUpdateManager UpdateManager;
    public LauncherUI UI;
    public TMP_Dropdown Language;
    public Transform TabBar, TabContent, Medias;

    /// <summary>
    /// What a player build sets: a new world with the resources and string tables, the version and the data
    /// folder, into which the project's StreamingAssets go when missing there.
    /// </summary>
    public static void Setup(string dataPath)
    {
        // The Assets folder is copied next to the binaries.
        string assets = Path.Combine(AppContext.BaseDirectory, "Assets");
        // Reset comes first. The folders and version set after it belong to the new world.
        Host.Reset();
        Host.ResourcesFolder = Path.Combine(assets, "Resources");
        Host.LocalizationFolder = Path.Combine(assets, "Localization");
        Application.version = Version;
        // A null data path sets only resources, localization and version, and Application.dataPath
        // keeps its value.
        if (dataPath == null)
        {
            return;
        }
        // Unity's dataPath uses forward slashes, so paths built from it do too.
        Application.dataPath = dataPath.Replace('\\', '/');
        string streamingAssets = Path.Combine(dataPath, "StreamingAssets");
        // Copied only when the folder is missing, so a config written by an earlier run is kept.
        // File.Copy without overwrite would throw on an existing file anyway.
        if (!Directory.Exists(streamingAssets))
        {
            foreach (string file in Directory.GetFiles(Path.Combine(assets, "StreamingAssets"), "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(streamingAssets, Path.GetRelativePath(Path.Combine(assets, "StreamingAssets"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
        }
    }

    /// <summary>
    /// Builds the manager object with both scripts, the main canvas with its templates, and the
    /// popup canvas.
    /// </summary>
    public static LauncherScene Build()
    {
        var scene = new LauncherScene();
        GameObject manager = new GameObject("LauncherManager");
        LauncherUpdateManager updateManager = scene.UpdateManager = manager.AddComponent<LauncherUpdateManager>();
        LauncherUI ui = scene.UI = manager.AddComponent<LauncherUI>();
        // launcherUI is public and set directly. Private serialized fields go through Set.
        updateManager.launcherUI = ui;

        Transform canvas = Ui("Canvas", null, 1280, 720).transform;
        Set(updateManager, "operationsText", Text("Text_Operations", canvas));
        Set(updateManager, "launcherVersionText", Text("Text_LauncherVersion", canvas, typeof(LocalizeStringEvent)));
        Set(updateManager, "quamezoVersionText", Text("Text_QuamezoVersion", canvas, typeof(LocalizeStringEvent)));
        scene.Language = Ui("Dropdown_Language", canvas, 120, 30, typeof(TMP_Dropdown)).GetComponent<TMP_Dropdown>();
        Set(ui, "language", scene.Language);
        // Listeners are added at run time, standing in for the scene's persistent ones.
        ButtonWithText("Button_Exit", canvas, "Exit").onClick.AddListener(ui.ExitLauncher);
        ButtonWithText("Button_LauncherLogs", canvas, "Launcher logs").onClick.AddListener(ui.ShowLauncherLogs);
        ButtonWithText("Button_QuamezoLogs", canvas, "Quamezo logs").onClick.AddListener(ui.ShowQuamezoLogs);

        // The Launch button starts hidden; its script sits on an object that is active from the start.
        Button launchButton = ButtonWithText("Button_Launch", canvas, "");
        launchButton.gameObject.SetActive(false);
        LaunchQuamezo launch = Ui("LaunchQuamezo", canvas, 0, 0, typeof(LaunchQuamezo)).GetComponent<LaunchQuamezo>();
        launch.launchLatestButton = launchButton;
        // Passing true includes inactive objects, which this label is while its button is hidden.
        launch.launchLatestButtonText = launchButton.gameObject.GetComponentInChildren<TextMeshProUGUI>(true);

        // Tabs: the button bar scrolls inside a mask (tab_SvContent.parent.parent) stretched over the 700 wide
        // bar, with arrows when too wide.
        Transform tabBar = Ui("Tab_Bar", canvas, 700, 40).transform;
        Set(ui, "tab_Previous", Ui("Tab_Previous", tabBar, 20, 40, typeof(Button)));
        Set(ui, "tab_SeparatorAfterPrevious", Ui("Tab_SeparatorAfterPrevious", tabBar, 2, 40));
        RectTransform tabMask = (RectTransform)Ui("Tab_Mask", tabBar, 0, 0).transform;
        // Stretched anchors with a zero size make the mask match the 700 by 40 bar. It is expected
        // to narrow to 658 once the arrows show.
        tabMask.anchorMin = new Vector2(0, 0);
        tabMask.anchorMax = new Vector2(1, 1);
        scene.TabBar = Ui("Tab_Content", Ui("Tab_Viewport", tabMask, 700, 40).transform, 0, 40,
            typeof(CB_ResizeContainerWithChildAmount_Tabs)).transform;
        Set(ui, "tab_SvContent", scene.TabBar);
        Set(ui, "tab_SeparatorBeforeNext", Ui("Tab_SeparatorBeforeNext", tabBar, 2, 40));
        Set(ui, "tab_Next", Ui("Tab_Next", tabBar, 20, 40, typeof(Button)));
        Set(ui, "tab_ButtonPrefab", TextTemplate("TabButton", 150, 40, typeof(Image), typeof(Button)));
        Set(ui, "tab_SeparatorPrefab", Template("TabSeparator", 2, 40));
        // The green of 0.6 is what tells the open tab from the gray ones.
        Set(ui, "tab_On", new Color(1f, 0.6f, 0f, 1f));
        Set(ui, "tab_Off", Color.gray);

        // Tab content: a title in its panel, and the content area the content prefabs go under.
        Set(ui, "tabContentTitleText", Text("Text_TabTitle", Ui("Title_Box", Ui("Panel_Title", canvas, 200, 40).transform, 120, 30).transform));
        scene.TabContent = Ui("TabContent_Content", Ui("TabContent_Viewport", canvas, 800, 400).transform, 800, 400).transform;
        Set(ui, "tabContent_SvContent", scene.TabContent);
        Set(ui, "textOnlyPrefab", TextTemplate("TabContent_TextOnly", 800, 400));
        Set(ui, "formPrefab", FormTemplate());
        GameObject proxy = Template("TabContent_Proxy", 800, 400);
        Text("Text_Proxy", proxy.transform).text = "Behind a proxy: set it in your system's network settings, then restart the launcher.";
        Set(ui, "proxyPrefab", proxy);
        // Height starts at 0 and the resize component grows it with the entries: two 40-high links
        // give 80.
        Set(ui, "linkPrefab", Template("TabContent_Link", 800, 0, typeof(ResizeContainerWithChildAmount_TabContent)));
        // Its links arrive while the link content is hidden: the label sits on the entry's own object, where
        // GetComponentInChildren always looks.
        Set(ui, "singleLinkPrefab", Template("SingleLink", 800, 40, typeof(Button), typeof(SingleLinkButton), typeof(TextMeshProUGUI)));
        Set(ui, "tutoPrefab", Template("TabContent_Tuto", 800, 0, typeof(ResizeContainerWithChildAmount_TabContent)));
        GameObject singleTuto = Template("SingleTuto", 800, 80, typeof(Button), typeof(SingleLinkButton));
        // Looked up by these exact names, spaces and brackets included.
        Text("Text (TMP)_TutoTitle", singleTuto.transform);
        Text("Text (TMP)_TutoContent", singleTuto.transform);
        Set(ui, "singleTutoPrefab", singleTuto);

        // Medias: the slides go under media_Content, with the dots panel kept above them.
        GameObject mediaContent = Ui("Media_Content", canvas, 640, 360, typeof(MediaSlideshow));
        scene.Medias = mediaContent.transform;
        Transform dots = Ui("Panel_Dots", scene.Medias, 200, 20).transform;
        Set(ui, "media_Content", scene.Medias);
        Set(ui, "panelDots", dots);
        MediaSlideshow slideshow = mediaContent.GetComponent<MediaSlideshow>();
        // The UI and the slideshow share one dots panel.
        Set(slideshow, "panelDots", dots);
        Set(slideshow, "dotPrefab", Template("Dot", 12, 12, typeof(Image)));
        GameObject video = Template("Slide_Video", 640, 360, typeof(Image), typeof(VideoPlayer), typeof(Button), typeof(MediaSlide));
        // The clickable icon starts hidden on both slide templates.
        Ui("Icone_Clickable", video.transform, 32, 32, typeof(Image)).SetActive(false);
        Set(ui, "videoMediaPrefab", video);
        GameObject image = Template("Slide_Image", 640, 360, typeof(Image), typeof(Button), typeof(MediaSlide), typeof(MediaImageData));
        Ui("Icone_Clickable", image.transform, 32, 32, typeof(Image)).SetActive(false);
        RotateObject loader = Ui("Image_Loader", image.transform, 64, 64, typeof(Image), typeof(RotateObject)).GetComponent<RotateObject>();
        // Turns 180 degrees a second about z only, so after a 0.02 s frame the loader has turned
        // 3.6 degrees.
        loader.MyAxis = RotateObject.ChosenAxis.z;
        loader.IsUIElement = true;
        loader.RotationSpeed = 180;
        Set(ui, "imageMediaPrefab", image);

        // Popups: the network check (its error panel and proxy button), the updater install, the installer required.
        GameObject popup = Ui("Canvas_Popup", null, 1280, 720);
        Set(updateManager, "canvasPopup", popup);
        Set(updateManager, "loadingMessage", Text("Text_Loading", popup.transform));
        GameObject panelPopup = Ui("Panel_Popup", popup.transform, 600, 300);
        // The error panel starts hidden.
        panelPopup.SetActive(false);
        Set(updateManager, "panelPopup", panelPopup);
        Set(updateManager, "errorMessage", Text("Text_Error", panelPopup.transform));
        Button proxyButton = ButtonWithText("Button_Proxy", panelPopup.transform, "Proxy settings");
        proxyButton.onClick.AddListener(ui.ForceOpenProxyTabContent);
        Set(updateManager, "proxyButton", proxyButton);

        GameObject updaterPanel = Ui("Panel_LauncherUpdater", canvas, 600, 300);
        Text("Text_LauncherUpdater", updaterPanel.transform).text = "Installing the launcher updater...";
        updaterPanel.SetActive(false);
        Set(updateManager, "launcherUpdaterPanel", updaterPanel);
        GameObject installerPanel = Ui("Panel_InstallerRequired", canvas, 600, 300);
        Text("Text_InstallerRequired", installerPanel.transform).text = "This launcher must be reinstalled with the new installer.";
        ButtonWithText("Button_DownloadInstaller", installerPanel.transform, "Download the installer")
            .onClick.AddListener(updateManager.OnClickDownloadInstaller);
        Set(updateManager, "installerRequiredPanel", installerPanel);
        return scene;
    }

    /// <summary>
    /// The contact texts are public fields. The inputs and the send button are private and set
    /// through Set.
    /// </summary>
    private static GameObject FormTemplate()
    {
        GameObject form = Template("TabContent_Form", 800, 400, typeof(TabContent_Form));
        TabContent_Form script = form.GetComponent<TabContent_Form>();
        script.text_ContactName = Text("Text_ContactName", form.transform);
        script.text_ContactPhoneNumber = Text("Text_ContactPhoneNumber", form.transform);
        script.text_ContactEmail_1 = Text("Text_ContactEmail1", form.transform);
        script.text_ContactEmail_2 = Text("Text_ContactEmail2", form.transform);
        script.text_ContactWebsite = Text("Text_ContactWebsite", form.transform);
        foreach (string field in new[] { "Name", "Email", "Title", "Message" })
        {
            Set(script, "input_" + field, Ui("Input_" + field, form.transform, 400, 30, typeof(TMP_InputField)).GetComponent<TMP_InputField>());
        }
        Set(script, "button_Send", ButtonWithText("Button_Send", form.transform, "Send"));
        return form;
    }

    /// <summary>
    /// The RectTransform is added at creation, so the cast below always holds. A null parent makes
    /// a root object.
    /// </summary>
    private static GameObject Ui(string name, Transform parent, float width, float height, params Type[] components)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
        foreach (Type type in components)
        {
            go.AddComponent(type);
        }
        return go;
    }

    /// <summary>
    /// Text labels default to 200 by 30.
    /// </summary>
    private static TextMeshProUGUI Text(string name, Transform parent, params Type[] components) =>
        Ui(name, parent, 200, 30, components).AddComponent<TextMeshProUGUI>();

    /// <summary>
    /// The label child is named "Text", the name the screen dump shows beside the button's text.
    /// </summary>
    private static Button ButtonWithText(string name, Transform parent, string text)
    {
        GameObject go = Ui(name, parent, 150, 40, typeof(Image), typeof(Button));
        Text("Text", go.transform).text = text;
        return go.GetComponent<Button>();
    }

    /// <summary>
    /// Templates are root objects handed to Host.MakeTemplate.
    /// </summary>
    private static GameObject Template(string name, float width, float height, params Type[] components)
    {
        GameObject go = Ui(name, null, width, height, components);
        Host.MakeTemplate(go);
        return go;
    }

    private static GameObject TextTemplate(string name, float width, float height, params Type[] components)
    {
        GameObject go = Template(name, width, height, components);
        Text("Text", go.transform);
        return go;
    }

    /// <summary>Sets a serialized field, private ones too, as the scene file does.</summary>
    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);
}
