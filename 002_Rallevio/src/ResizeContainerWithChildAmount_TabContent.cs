using UnityEngine;

/// <summary>
/// Sizes a tab content container to hold its entries: its height becomes the sum of its active
/// children's heights.
/// </summary>
public class ResizeContainerWithChildAmount_TabContent : MonoBehaviour
{
    public void GetChildrensAndResize()
    {
        float height = 0f;
        foreach (Transform child in transform)
        {
            if (child.gameObject.activeSelf)
            {
                height += child.GetComponent<RectTransform>().rect.height;
            }
        }
        RectTransform rectTransform = GetComponent<RectTransform>();
        rectTransform.sizeDelta = new Vector2(rectTransform.sizeDelta.x, height);
    }
}
