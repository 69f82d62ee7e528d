using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One entry of a "link" or "tuto" tab; its button opens buttonURL.
/// </summary>
public class SingleLinkButton : MonoBehaviour
{
    public string buttonURL;

    private void Awake()
    {
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    public void OnClick()
    {
        if (!string.IsNullOrEmpty(buttonURL))
        {
            Application.OpenURL(buttonURL);
        }
    }
}
