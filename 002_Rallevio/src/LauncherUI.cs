/*
 * Drives a Unity launcher screen made of a language dropdown, a row of tabs whose content comes
 * from a backend, and a media slideshow. Initlanguage restores the saved language and hooks the
 * dropdown. Init, and every later language change, starts two coroutines that clear the old UI,
 * fetch tabs and medias for the dropdown's language, and rebuild it. Tab content objects are
 * created as the tab list arrives and kept hidden in a name-keyed dictionary; buttons, separators
 * and scroll arrows are added once layout has settled. Medias are counted as they are built, then
 * handed to the slideshow component in ui order, while image slides load their pictures through a
 * separate public download method.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using Proyecto26;
using UnityEngine.Networking;
using UnityEngine.Localization.Settings;
using System.Linq;

public class LauncherUI : MonoBehaviour
{
	[Header("Tabs")]
	[SerializeField] private GameObject tab_Previous;
	[SerializeField] private GameObject tab_SeparatorAfterPrevious;
	[SerializeField] private GameObject tab_Next;
	[SerializeField] private GameObject tab_SeparatorBeforeNext;
	[SerializeField] private Transform tab_SvContent;
	[SerializeField] private GameObject tab_SeparatorPrefab;
	[SerializeField] private GameObject tab_ButtonPrefab;
	[Header("Tab content")]
	[SerializeField] private Transform tabContent_SvContent;
	[SerializeField] private TextMeshProUGUI tabContentTitleText;
	[SerializeField] private GameObject textOnlyPrefab;
	[SerializeField] private GameObject formPrefab;
	[SerializeField] private GameObject proxyPrefab;
	[SerializeField] private GameObject linkPrefab;
	[SerializeField] private GameObject singleLinkPrefab;
	[SerializeField] private GameObject tutoPrefab;
	[SerializeField] private GameObject singleTutoPrefab;
	/// <summary>
	/// Maps each tab's display name to its content object, which sits hidden under the content
	/// scroll view until its tab is clicked; filled by GetTabs and read by SetTabs, Delayed and
	/// ForceOpenProxyTabContent.
	/// </summary>
	private Dictionary<string, GameObject> tabsNamesAndContentType = new Dictionary<string, GameObject>();
	/// <summary>
	/// Tab button instances in the same order SetTabs enumerated the dictionary, so index 0 is the
	/// button for its first entry.
	/// </summary>
	[HideInInspector] public List<GameObject> tabs = new List<GameObject>();

	[Header("Medias")]
	[SerializeField] private Transform panelDots;
	[SerializeField] private Transform media_Content;
	[SerializeField] private GameObject videoMediaPrefab;
	[SerializeField] private GameObject imageMediaPrefab;
	[Header("Medias TESTS")]
	[SerializeField] private Sprite mediaImage_1;
	[SerializeField] private Sprite mediaImage_2;
	[SerializeField] private Sprite mediaImage_3;
	[SerializeField] private Sprite mediaImage_4;
	[SerializeField] private Sprite mediaImage_5;
	[SerializeField] private Sprite mediaImage_6;
	[SerializeField] private Sprite mediaImage_7;
	[SerializeField] private Sprite mediaImage_8;
	[SerializeField] private Sprite mediaImage_9;
    /// <summary>
    /// Slide instances in display order, rebuilt on each GetMedias run and passed whole to the
    /// slideshow component.
    /// </summary>
    List<GameObject> mediaSlidePrefab = new List<GameObject>();

    [Header("Language")]
	[SerializeField] private TMP_Dropdown language;

    [Header("Colors")]
	[SerializeField] private Color tab_On;
	[SerializeField] private Color tab_Off;

    /// <summary>
    /// Converts the zero-based dropdown index into the one-based language id used for backend
    /// calls, e.g. index 2 gives 3.
    /// </summary>
    public int GetLanguageValue()
    {
        return language.value + 1;
    }

    void Start()
    {
        
    }

    /// <summary>
    /// Call before Init, since Init's fetches read language.value and should see the restored
    /// language rather than the dropdown's default.
    /// </summary>
    public void Initlanguage()
    {
        // "xx" marks that no language was ever saved; it matches no case below and falls to the
        // default branch.
        string setLanguage = PlayerPrefs.GetString("SetLanguage", "xx");

		if (setLanguage == "xx")
		{
			string locale = LocalizationSettings.SelectedLocale.LocaleName;
            string LocalLanguage = locale.Substring(locale.Length - 3, 2);
		}
        Debug.LogError("setLanguage = " + setLanguage);

        // Dropdown order is fr, en, it, de, es, da, while the locale list has English at 0 and
        // French at 1, so only the first two swap indices: "en" sets dropdown 1 and Locales[0],
        // "fr" sets dropdown 0 and Locales[1].
        switch (setLanguage)
		{
			case "fr":
				language.value = 0;
                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[1];
				break;
			case "en":
				language.value = 1;
                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[0];
				break;
			case "it":
				language.value = 2;
                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[2];
				break;
			case "de":
				language.value = 3;
                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[3];
				break;
			case "es":
				language.value = 4;
                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[4];
				break;
			case "da":
				language.value = 5;
                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[5];
				break;
			default:
                language.value = 0;
                LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[1];
				break;

		}
        // Hooked only after the value is set: TMP_Dropdown fires onValueChanged from its value
        // setter, so hooking earlier would reload tabs and medias and rewrite the saved language
        // at startup.
        language.onValueChanged.AddListener(delegate {
			LanguageValueChanged(language);
		});
    }

    #region TAB CONTENT
    /// <summary>
    /// Both coroutines start in the same frame and run independently; neither waits for the other.
    /// </summary>
    public void Init()
    {
        StartCoroutine(GetTabs());
        StartCoroutine(GetMedias());
    }


    public void ExitLauncher()
    {
        Application.Quit();
    }

    /// <summary>
    /// Takes the roaming application-data path, rewrites it to the sibling LocalLow folder
    /// (…\AppData\Roaming becomes …\AppData\LocalLow) and opens the log folder in Explorer, so it
    /// only works on Windows.
    /// </summary>
    public void ShowLauncherLogs()
    {
        string logPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "LocalLow")
            + "\\Rallevio\\Quamezo-Launcher";
        System.Diagnostics.Process.Start("explorer.exe", logPath);
    }

    public void ShowQuamezoLogs()
    {
        string logPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "LocalLow")
            + "\\Rallevio\\Quamezo";
        System.Diagnostics.Process.Start("explorer.exe", logPath);
    }

    /// <summary>
    /// Clears the previous tabs and their content, fetches the tab list for the current language,
    /// builds one hidden content object per known tab type, then calls SetTabs to create the
    /// buttons.
    /// </summary>
    private IEnumerator GetTabs()
    {
        foreach(Transform child in tabContent_SvContent)
        {
            Destroy(child.gameObject);
        }
        // Destroy takes effect at the end of the frame, so waiting here ensures the old children
        // are really gone before new ones are added and measured.
        yield return new WaitForEndOfFrame();
        foreach (Transform child in tab_SvContent)
        {
            Destroy(child.gameObject);
        }
        yield return new WaitForEndOfFrame();
        tabsNamesAndContentType.Clear();
        // Dropdown index plus one, capped at 2: German (index 3) gives 4 and is sent as 2, while
        // French (0) and English (1) keep 1 and 2.
        int langID = language.value + 1;
        if (langID > 2)
        {
            langID = 2;
        }
        Debug.LogError("Get tabs from backend, langID = " + langID);
        // Only starts the request; the coroutine ends here and the Then callback runs later when
        // the response arrives.
        Rallevio.Backend.GetMenuTabsForLang(langID)
            .Then(tabs =>
            {
                Debug.Log("Get " + tabs.Length + " tabs from backend");
                foreach (Rallevio.Backend.LauncherMenuTab tab in tabs)
                {
                    string tabName = tab.name;
                    string tabType = tab.type;
                    Debug.LogError(tabName + " --> " + tabType);
                    // The content object is instantiated under the content scroll view right away,
                    // before any button exists for it.
                    GameObject contentPrefab = GetPrefabFromType(tab.type, tab.content, tab.id);
                    if (contentPrefab != null)
                    {
                        contentPrefab.SetActive(false);
                        // Dictionary.Add throws on a repeated tab name, which stops this loop, so
                        // later tabs and SetTabs are skipped for that response.
                        tabsNamesAndContentType.Add(tabName, contentPrefab);
                    }
                    else
                    {
                        Debug.LogError("GetPrefabFromType() could not find prefab for contentType = " + tabType + " , for tabName = " + tabName);
                    }
                }
                SetTabs();
            })
            .Catch(ex =>
            {
                Debug.LogError("Error on getting menu tabs from backend: " + ex.Message);
            });
    }

    /// <summary>
    /// Instantiates the content object for one tab type under the content scroll view and returns
    /// it at once; the form, link and tuto types fill it later from their own backend calls.
    /// </summary>
    private GameObject GetPrefabFromType(string type, string contentText, int tabId)
    {
        GameObject prefab = null;

        switch (type)
        {
            case "textOnly":
                prefab = Instantiate(textOnlyPrefab, tabContent_SvContent);
                // Turns literal backslash-n pairs from the backend text into real line breaks.
                prefab.GetComponentInChildren<TextMeshProUGUI>(true).text = contentText.Replace("\\n", "\n");
                break;
            case "form":
                prefab = Instantiate(formPrefab, tabContent_SvContent);
                TabContent_Form form = prefab.GetComponent<TabContent_Form>();
                // Without a TabContent_Form component the object is still returned, only unfilled.
                if (form != null)
                {
                    Rallevio.Backend.GetContactParametersForLang(language.value + 1)
                        .Then(parameters =>
                        {
                            // Matches parameter names exactly; names not listed leave their fields
                            // untouched.
                            foreach (Rallevio.Backend.LauncherParameter parameter in parameters)
                            {
                                if (parameter.name.Equals("Contact Name"))
                                {
                                    form.text_ContactName.text = parameter.value;
                                }
                                else if (parameter.name.Equals("Contact Phone Number"))
                                {
                                    form.text_ContactPhoneNumber.text = parameter.value;
                                }
                                else if (parameter.name.Equals("Contact Email1"))
                                {
                                    form.text_ContactEmail_1.text = parameter.value;
                                }
                                else if (parameter.name.Equals("Contact Email2"))
                                {
                                    form.text_ContactEmail_2.text = parameter.value;
                                }
                                else if (parameter.name.Equals("Contact Website"))
                                {
                                    form.text_ContactWebsite.text = parameter.value;
                                }
                            }
                        })
                        .Catch(ex =>
                        {
                            // On a failed contact request every field gets a fixed fallback value,
                            // so the form never stays empty.
                            form.text_ContactName.text = "Jane DOE";
                            form.text_ContactPhoneNumber.text = "+33 1 00 00 00 00";
                            form.text_ContactEmail_1.text = "jane@support.example";
                            form.text_ContactEmail_2.text = "contact@vendor.example";
                            form.text_ContactWebsite.text = "www.vendor.example";
                            Debug.LogError("Error on getting contact parameters for 'contact' tab: " + ex.Message);
                        });
                }
                break;
            case "proxy":
                prefab = Instantiate(proxyPrefab, tabContent_SvContent);
                break;
            case "link":
                prefab = Instantiate(linkPrefab, tabContent_SvContent);
                // One child button per returned link is added under the container, then the
                // container is resized once to fit them all.
                Rallevio.Backend.GetLinksForTab(tabId)
                    .Then(links =>
                    {
                        foreach (Rallevio.Backend.LinkContent link in links)
                        {
                            // The lambda captures prefab, so the children land in this tab's own
                            // container even though it runs after the method has returned.
                            GameObject singleLink = Instantiate(singleLinkPrefab, prefab.transform);
                            singleLink.GetComponentInChildren<TextMeshProUGUI>().text = link.title;
                            singleLink.GetComponent<SingleLinkButton>().buttonURL = link.url;
                        }
                        prefab.GetComponent<ResizeContainerWithChildAmount_TabContent>().GetChildrensAndResize();
                    })
                    .Catch(ex =>
                    {
                        Debug.LogError("Error on getting links for 'link' tab: " + ex.Message);
                    });
                break;
            case "tuto":
                prefab = Instantiate(tutoPrefab, tabContent_SvContent);
                Rallevio.Backend.GetLinksForTab(tabId)
                    .Then(links =>
                    {
                        foreach (Rallevio.Backend.LinkContent link in links)
                        {
                            GameObject singleTuto = Instantiate(singleTutoPrefab, prefab.transform);
                            // The title and body texts are found by child name, so the tuto prefab
                            // must keep these exact names.
                            singleTuto.transform.Find("Text (TMP)_TutoTitle").GetComponent<TextMeshProUGUI>().text = link.title;
                            singleTuto.transform.Find("Text (TMP)_TutoContent").GetComponent<TextMeshProUGUI>().text = link.text;
                            singleTuto.GetComponent<SingleLinkButton>().buttonURL = link.url;
                        }
                        prefab.GetComponent<ResizeContainerWithChildAmount_TabContent>().GetChildrensAndResize();
                    })
                    .Catch(ex =>
                    {
                        Debug.LogError("Error on getting links for 'tuto' tab: " + ex.Message);
                    });
                break;
            default:
                // Unknown types give null, which GetTabs logs and leaves out of the dictionary.
                prefab = null;
                break;
        }
        return prefab;
    }

    /// <summary>
    /// Creates one button per dictionary entry with a separator between neighbours, e.g. three tabs
    /// give button, separator, button, separator, button.
    /// </summary>
    private void SetTabs()
    {
        tabs.Clear();
        int count = 0;
        foreach (KeyValuePair<string, GameObject> kvp in tabsNamesAndContentType)
        {
            Debug.Log("SetTabs(), kvp.Key = " + kvp.Key);
            if(count != 0)
            {
                Instantiate(tab_SeparatorPrefab, tab_SvContent);
            }
            count++;
            GameObject tempTab = Instantiate(tab_ButtonPrefab, tab_SvContent);
            tempTab.GetComponentInChildren<TextMeshProUGUI>(true).text = kvp.Key;
            // foreach variables are fresh per iteration, so each click handler captures its own
            // kvp, prefab and tempTab.
            GameObject prefab = kvp.Value;
            // A click resets every button to the off color, highlights this one, hides all
            // content, shows this tab's content, sets the upper-case title, then resizes the title
            // and content after layout.
            tempTab.GetComponentInChildren<Button>(true).onClick.AddListener(delegate {
                SetAllTabsDisplayOff();
                tempTab.GetComponent<Image>().color = tab_On;
                SetAllTabContentInactive();
                prefab.SetActive(true);
                tabContentTitleText.text = kvp.Key.ToUpper();
                StartCoroutine(DelayedTabContentTitleResize(prefab));
            });
            tabs.Add(tempTab);
        }
        // Layout sizes are only valid after the new buttons have been laid out, so measuring is
        // deferred to Delayed.
        StartCoroutine(Delayed());
    }

    /// <summary>
    /// After the frame ends, resizes the tab row, hides the scroll arrows and shows them again only
    /// if the row overflows its mask, then opens the first tab.
    /// </summary>
    private IEnumerator Delayed()
    {
        yield return new WaitForEndOfFrame();
        tab_SvContent.GetComponent<RectTransform>().ForceUpdateRectTransforms();
        tab_SvContent.GetComponent<CB_ResizeContainerWithChildAmount_Tabs>().GetChildrensAndResize();
        LayoutRebuilder.ForceRebuildLayoutImmediate(tab_SvContent.GetComponent<RectTransform>());
        tab_Previous.SetActive(false);
        tab_SeparatorAfterPrevious.SetActive(false);
        tab_Next.SetActive(false);
        tab_SeparatorBeforeNext.SetActive(false);

        // The mask is the grandparent of the tab row; e.g. a 900-wide row in an 800-wide mask
        // shows both arrows and their separators.
        float tabContentWidth = tab_SvContent.GetComponent<RectTransform>().rect.width;
        RectTransform rectSvMask = tab_SvContent.parent.parent.GetComponent<RectTransform>();
        float maskWidth = rectSvMask.rect.width;
        if (tabContentWidth > maskWidth)
        {
            tab_Previous.SetActive(true);
            tab_SeparatorAfterPrevious.SetActive(true);
            tab_Next.SetActive(true);
            tab_SeparatorBeforeNext.SetActive(true);
            // Insets the mask by 20 on the left and 22 on the right to make room for the arrows;
            // without overflow the insets go back to zero.
            rectSvMask.offsetMin = new Vector2(20, rectSvMask.offsetMin.y);
            rectSvMask.offsetMax = new Vector2(-22, rectSvMask.offsetMax.y);
        }
        else
        {
            rectSvMask.offsetMin = new Vector2(0, rectSvMask.offsetMin.y);
            rectSvMask.offsetMax = new Vector2(0, rectSvMask.offsetMax.y);
        }

        // With no tab built, for example when every tab type was unknown, nothing is opened;
        // otherwise the first tab is opened and highlighted by default.
        if (tabsNamesAndContentType.Count == 0)
        {
            yield break;
        }
        // Opens the first entry enumerated, the same one SetTabs made first.
        KeyValuePair<string, GameObject> kvp = tabsNamesAndContentType.First();
        kvp.Value.SetActive(true);
        tabContentTitleText.text = kvp.Key.ToUpper();
        // tabs[0] is that entry's button, since both were filled in the same loop.
        tabs[0].GetComponentInChildren<Image>(true).color = tab_On;
        // Passing null resizes only the title panel and leaves the content height and scroll
        // position as they are.
        StartCoroutine(DelayedTabContentTitleResize(null));
    }

    /// <summary>
    /// Waits a frame so the title text has its new size, then fits the title panel around it and,
    /// for a given content object, sizes the scroll content to it.
    /// </summary>
    private IEnumerator DelayedTabContentTitleResize(GameObject prefab)
    {
        yield return new WaitForEndOfFrame();
        RectTransform text = tabContentTitleText.transform.parent.GetComponent<RectTransform>();
        RectTransform panelTitle = tabContentTitleText.transform.parent.parent.GetComponent<RectTransform>();
        // Adds 1.2 on each side horizontally and 3 on each side vertically, e.g. a 200 by 40 text
        // gives a 202.4 by 46 panel.
        panelTitle.sizeDelta = new Vector2(text.sizeDelta.x + (1.2f * 2f), text.sizeDelta.y + (3f * 2f));
        panelTitle.ForceUpdateRectTransforms();
        
        if (prefab != null)
        {
            //Content resize
            tabContent_SvContent.GetComponent<RectTransform>().sizeDelta = new Vector2(tabContent_SvContent.GetComponent<RectTransform>().sizeDelta.x, prefab.GetComponent<RectTransform>().rect.height);
            // Resets the scroll content's local y to 0 so the newly opened tab starts at its top.
            Vector3 localPos = tabContent_SvContent.GetComponent<RectTransform>().localPosition;
            localPos.y = 0;
            tabContent_SvContent.GetComponent<RectTransform>().localPosition = localPos;
        }
    }

    /// <summary>
    /// Shows proxy settings instead of the current tab content and hides the launch-latest button.
    /// </summary>
    public void ForceOpenProxyTabContent()
    {
        if(tabsNamesAndContentType == null || tabsNamesAndContentType.Count <= 0)
        {
            // With no tabs loaded a fresh proxy object is created; it is not recorded in the
            // dictionary, so tab switching does not hide it.
            Instantiate(proxyPrefab, tabContent_SvContent);
        }
        else
        {
            SetAllTabContentInactive();
            foreach (KeyValuePair<string, GameObject> kvp in tabsNamesAndContentType)
            {
                // The key must equal "Proxy" exactly; without such a tab all content stays hidden.
                if (kvp.Key.Equals("Proxy"))
                {
                    kvp.Value.SetActive(true);
                    break;
                }
            }
        }
        // Runs in both branches, so the launch-latest button is hidden whichever way the proxy
        // content was shown.
        LaunchQuamezo.Instance.launchLatestButton.gameObject.SetActive(false);
    }

    private void SetAllTabContentInactive()
    {
        foreach (KeyValuePair<string, GameObject> kvp in tabsNamesAndContentType)
        {
            kvp.Value.SetActive(false);
        }
    }
    private void SetAllTabsDisplayOff()
    {
        foreach (GameObject tab in tabs)
        {
            tab.GetComponent<Image>().color = tab_Off;
        }
    }
    #endregion

    #region MEDIA SLIDESHOW
    /// <summary>
    /// Clears the old slides, fetches the media list for the current language, builds a hidden
    /// slide per image or video in ui order, and starts the slideshow once every media has been
    /// counted.
    /// </summary>
    private IEnumerator GetMedias()
    {
        // Only the instances recorded in the list are destroyed; the panel of dots under the same
        // parent stays.
        foreach(GameObject mediaSlide in mediaSlidePrefab)
        {
            Destroy(mediaSlide);
        }
        mediaSlidePrefab.Clear();
        yield return new WaitForEndOfFrame();
        // Counters shared with the callbacks below: mediasAmount stays 0 until a response or error
        // arrives, which is what the first wait watches.
        int mediasLoaded = 0;
        int mediasAmount = 0;
        Rallevio.Backend.GetMediasForLang(language.value + 1)
            .Then(medias =>
            {
                mediasAmount = medias.Length;
                // An empty list sets both counters to 1, so both waits pass and the slideshow
                // starts with no slides.
                if(mediasAmount == 0)
                {
                    mediasAmount++;
                    mediasLoaded++;
                }
                foreach (Rallevio.Backend.Media media in medias)
                {
                    Debug.Log(media.location + " --> " + media.type);
                    if (media.type.Equals("video"))
                    {
                        GameObject prefab = GetMediaPrefabFromType(media);
                        if (prefab != null)
                        {
                            if (!string.IsNullOrEmpty(media.link))
                            {
                                prefab.transform.Find("Icone_Clickable").gameObject.SetActive(true);
                            }
                            prefab.SetActive(false);
                            // Inserts at ui_order when the list is already long enough, otherwise
                            // appends; e.g. orders 2, 0, 1 arriving in that sequence give [2],
                            // then [0, 2], then [0, 1, 2].
                            if (mediaSlidePrefab.Count > media.ui_order)
                            {
                                // Moves the object to the same position among media_Content's
                                // children so scene order follows list order.
                                prefab.transform.SetSiblingIndex(media.ui_order);
                                mediaSlidePrefab.Insert(media.ui_order, prefab);
                            }
                            else
                            {
                                mediaSlidePrefab.Add(prefab);
                            }
                        }
                        else
                        {
                            Debug.LogError("GetMediaPrefabFromType() could not find prefab for mediaType = " + media.type + " , for mediaButtonLink = " + media.link);
                        }
                        mediasLoaded++;
                    }
                    else if (media.type.Equals("image"))
                    {
                        GameObject prefab = GetMediaPrefabFromType(media);
                        if (prefab != null)
                        {
                            if (!string.IsNullOrEmpty(media.link))
                            {
                                prefab.transform.Find("Icone_Clickable").gameObject.SetActive(true);
                            }
                            prefab.SetActive(false);
                            if (mediaSlidePrefab.Count > media.ui_order)
                            {
                                prefab.transform.SetSiblingIndex(media.ui_order);
                                mediaSlidePrefab.Insert(media.ui_order, prefab);
                            }
                            else
                            {
                                mediaSlidePrefab.Add(prefab);
                            }
                        }
                        else
                        {
                            Debug.LogError("GetMediaPrefabFromType() could not find prefab for mediaType = " + media.type + " , for mediaButtonLink = " + media.link);
                        }
                        mediasLoaded++;
                    }
                    else
                    {
                        // Media of any other type gets no slide but still counts as loaded.
                        mediasLoaded++;
                    }
                }
            })
            .Catch(ex =>
            {
                Debug.LogError("Error on getting medias from backend: " + ex.Message);
                // On error before any count was set both become 1; otherwise loaded is forced to
                // the total, so both waits end.
                if(mediasAmount == 0)
                {
                    mediasAmount++;
                    mediasLoaded++;
                }
                else
                {
                    mediasLoaded = mediasAmount;
                }
            });
        // Waits for the response or error, since only they make mediasAmount positive.
        yield return new WaitUntil(() => mediasAmount > 0);
        // Every media increments mediasLoaded once, whatever its type, so this wait ends.
        yield return new WaitUntil(() => mediasLoaded == mediasAmount);
        SetMediaSlideshow();
        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Downloads one media image by id into the given Image, hides its loader child on success, and
    /// in every outcome tells the slideshow one more load has finished.
    /// </summary>
    public void GetSingleMediaImageFromBackend(int mediaID, string mediaLocation, Image image)
    {
        Rallevio.Backend.DownloadMediaImage(mediaID)
            .Then(response =>
            {
                Texture2D myTexture;
                try
                {
                    // A request error leaves the loader showing; returning here still resolves the
                    // promise, so Finally runs.
                    if (!string.IsNullOrEmpty(response.Request.error))
                    {
                        Debug.LogError("Error on get DownloadHandlerTexture: " + response.Request.downloadHandler.error);
                        return;
                    }
                    myTexture = DownloadHandlerTexture.GetContent(response.Request);
                    // Builds a sprite over the whole texture with a centred pivot and 100 pixels
                    // per unit.
                    image.sprite = Sprite.Create(myTexture, new Rect(0.0f, 0.0f, myTexture.width, myTexture.height), new Vector2(0.5f, 0.5f), 100.0f, 1, SpriteMeshType.FullRect, Vector4.zero, false);
                    image.transform.Find("Image_Loader").gameObject.SetActive(false);
                }
                catch (Exception e)
                {
                    Debug.Log("Error on get DownloadHandlerTexture: " + e);
                    // Fallback when the texture handler throws: LoadImage decodes the raw bytes
                    // and resizes the 500 by 500 placeholder to the image's real size, with the
                    // last argument marking the texture non-readable.
                    myTexture = new Texture2D(500, 500);
                    ImageConversion.LoadImage(myTexture, response.Request.downloadHandler.data, true);
                    image.sprite = Sprite.Create(myTexture, new Rect(0.0f, 0.0f, myTexture.width, myTexture.height), new Vector2(0.5f, 0.5f), 100.0f, 1, SpriteMeshType.FullRect, Vector4.zero, false);
                    image.transform.Find("Image_Loader").gameObject.SetActive(false);
                }
            })
            .Catch(ex =>
            {
                Debug.LogError("GetMedias() error on getting media image '" + mediaLocation + "': " + ex.Message);
            })
            .Finally(() =>
            {
                // Runs after success, error or early return alike, so the slideshow's loaded count
                // covers every requested image.
                media_Content.GetComponent<MediaSlideshow>().CheckAllMediaAreLoaded();
            });
    }


    /// <summary>
    /// Instantiates a slide under media_Content: a video slide gets its stream location and click
    /// link, an image slide gets the media's fields copied into MediaImageData plus the click link;
    /// other types return null.
    /// </summary>
    private GameObject GetMediaPrefabFromType(Rallevio.Backend.Media media)
    {
        GameObject prefab;
        switch (media.type)
        {
            case "video":
                prefab = Instantiate(videoMediaPrefab, media_Content);
                prefab.GetComponent<MediaSlide>().videoURL = media.location;
                prefab.GetComponent<MediaSlide>().buttonURL = media.link;
                break;
            case "image":
                prefab = Instantiate(imageMediaPrefab, media_Content);
                MediaImageData mediaDataComponent = prefab.GetComponent<MediaImageData>();
                mediaDataComponent.id = media.id;
                mediaDataComponent.type = media.type;
                mediaDataComponent.location = media.location;
                mediaDataComponent.link = media.link;
                mediaDataComponent.ui_order = media.ui_order;
                prefab.GetComponent<MediaSlide>().buttonURL = media.link;
                break;
            default:
                prefab = null;
                break;
        }
        return prefab;
    }

    /// <summary>
    /// Moving the dots panel last makes it the topmost child, so it draws above every slide.
    /// </summary>
    private void SetMediaSlideshow()
    {
        panelDots.SetAsLastSibling();
        media_Content.GetComponent<MediaSlideshow>().Initialization(mediaSlidePrefab);
    }

    #endregion

    /// <summary>
    /// Maps the new dropdown index to a locale with the same swap of the first two entries as
    /// Initlanguage, saves the language code, then reloads tabs and medias.
    /// </summary>
    private void LanguageValueChanged(TMP_Dropdown change)
    {
		Debug.LogError("LanguageValueChanged(), change.value = " + change.value);
		switch (change.value)
		{
			case 0: //FRENCH
				LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[1];
				PlayerPrefs.SetString("SetLanguage", "fr");
				break;
			case 1: //ENGLISH
				LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[0];
				PlayerPrefs.SetString("SetLanguage", "en");
				break;
			case 2: //ITALIAN
				LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[2];
				PlayerPrefs.SetString("SetLanguage", "it");
				break;
			case 3: //GERMAN
				LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[3];
				PlayerPrefs.SetString("SetLanguage", "de");
				break;
			case 4: //SPANISH
				LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[4];
				PlayerPrefs.SetString("SetLanguage", "es");
                break;
			case 5: //DANISH
				LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[5];
				PlayerPrefs.SetString("SetLanguage", "da");            
                break;
			// Any other index falls back to French, matching the default in Initlanguage.
			default: //FRENCH
				LocalizationSettings.SelectedLocale = LocalizationSettings.AvailableLocales.Locales[1];
				PlayerPrefs.SetString("SetLanguage", "fr");
				break;
		}
        // Refetches both from the backend so tab and media content follow the newly chosen
        // language.
        StartCoroutine(GetTabs());
        StartCoroutine(GetMedias());
    }
}
