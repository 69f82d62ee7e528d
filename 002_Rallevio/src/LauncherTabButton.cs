/*
 * Holds a tab's content string for a launcher tab button; clicking it does nothing.
 */
using UnityEngine;

public class LauncherTabButton : MonoBehaviour
{
    private string tabContentString;

    public string TabContentString { get { return tabContentString; } set { tabContentString = value; } }

    public void OnButtonClick()
    {
    }
}
