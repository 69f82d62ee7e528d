using UnityEngine;

/// <summary>
/// The backend media an image slide shows; MediaSlideshow reads it to download the picture.
/// </summary>
public class MediaImageData : MonoBehaviour
{
    public int id;
    public string type;
    public string location;
    public string link;
    public int ui_order;
}
