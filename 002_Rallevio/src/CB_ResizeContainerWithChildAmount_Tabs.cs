using UnityEngine;

/// <summary>
/// Sizes the tab bar content to hold its buttons and separators: its width becomes the sum of its
/// active children's widths.
/// </summary>
public class CB_ResizeContainerWithChildAmount_Tabs : MonoBehaviour
{
    public void GetChildrensAndResize()
    {
        float width = 0f;
        foreach (Transform child in transform)
        {
            if (child.gameObject.activeSelf)
            {
                width += child.GetComponent<RectTransform>().rect.width;
            }
        }
        RectTransform rectTransform = GetComponent<RectTransform>();
        rectTransform.sizeDelta = new Vector2(width, rectTransform.sizeDelta.y);
    }
}
