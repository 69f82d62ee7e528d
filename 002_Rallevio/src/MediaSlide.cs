using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// One slide of the media slideshow: a click opens buttonURL when set, and a video slide plays
/// videoURL in its VideoPlayer while it is shown.
/// </summary>
public class MediaSlide : MonoBehaviour
{
    public string videoURL;
    public string buttonURL;

    private void Awake()
    {
        Button button = GetComponent<Button>();
        if (button != null)
        {
            button.onClick.AddListener(OnClick);
        }
    }

    private void OnEnable()
    {
        VideoPlayer videoPlayer = GetComponent<VideoPlayer>();
        if (!string.IsNullOrEmpty(videoURL) && videoPlayer != null)
        {
            videoPlayer.url = videoURL;
            videoPlayer.Play();
        }
    }

    private void OnDisable()
    {
        VideoPlayer videoPlayer = GetComponent<VideoPlayer>();
        if (videoPlayer != null)
        {
            videoPlayer.Stop();
        }
    }

    public void OnClick()
    {
        if (!string.IsNullOrEmpty(buttonURL))
        {
            Application.OpenURL(buttonURL);
        }
    }
}
