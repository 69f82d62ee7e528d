using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// On media_Content: waits for every image slide's picture, then shows one slide at a time and
/// moves to the next every slideDuration seconds, with one dot per slide under the dots panel.
/// </summary>
public class MediaSlideshow : MonoBehaviour
{
    [Header("Dots")]
    [SerializeField] private Transform panelDots;
    [SerializeField] private GameObject dotPrefab;
    [SerializeField] private Color dot_On = Color.white;
    [SerializeField] private Color dot_Off = Color.gray;

    [Header("Slideshow")]
    [SerializeField] private float slideDuration = 5f;

    private List<GameObject> slides = new List<GameObject>();
    private List<GameObject> dots = new List<GameObject>();
    private int imagesExpected;
    private int imagesAnswered;
    private int currentSlide;
    private Coroutine cycling;

    /// <summary>
    /// Starts over with new slides (LauncherUI calls it again after a language change). Each image
    /// slide's picture is requested through LauncherUI, whose answer calls CheckAllMediaAreLoaded.
    /// </summary>
    public void Initialization(List<GameObject> mediaSlides)
    {
        if (cycling != null)
        {
            StopCoroutine(cycling);
            cycling = null;
        }
        foreach (GameObject dot in dots)
        {
            Destroy(dot);
        }
        dots.Clear();
        // LauncherUI clears its own list on the next reload, so the slides are copied.
        slides = new List<GameObject>(mediaSlides);

        List<GameObject> imageSlides = new List<GameObject>();
        foreach (GameObject slide in slides)
        {
            MediaImageData data = slide.GetComponent<MediaImageData>();
            if (data != null && data.type == "image")
            {
                imageSlides.Add(slide);
            }
        }
        // Counted before any request, so an answer can't arrive against a partial count.
        imagesExpected = imageSlides.Count;
        imagesAnswered = 0;

        if (imagesExpected == 0)
        {
            StartSlideshow();
            return;
        }
        LauncherUI launcherUI = FindObjectOfType<LauncherUI>();
        foreach (GameObject slide in imageSlides)
        {
            MediaImageData data = slide.GetComponent<MediaImageData>();
            launcherUI.GetSingleMediaImageFromBackend(data.id, data.location, slide.GetComponent<Image>());
        }
    }

    /// <summary>
    /// Called once per image answer, success or not; the slideshow starts with the last one.
    /// </summary>
    public void CheckAllMediaAreLoaded()
    {
        imagesAnswered++;
        if (imagesAnswered == imagesExpected)
        {
            StartSlideshow();
        }
    }

    private void StartSlideshow()
    {
        foreach (GameObject slide in slides)
        {
            GameObject dot = Instantiate(dotPrefab, panelDots);
            dot.SetActive(true);
            dots.Add(dot);
        }
        ShowSlide(0);
        if (slides.Count > 1)
        {
            cycling = StartCoroutine(CycleSlides());
        }
    }

    private IEnumerator CycleSlides()
    {
        while (true)
        {
            yield return new WaitForSecondsRealtime(slideDuration);
            ShowSlide((currentSlide + 1) % slides.Count);
        }
    }

    private void ShowSlide(int index)
    {
        currentSlide = index;
        for (int i = 0; i < slides.Count; i++)
        {
            // A slide destroyed by a language reload is skipped until the next Initialization.
            if (slides[i] != null)
            {
                slides[i].SetActive(i == index);
            }
        }
        for (int i = 0; i < dots.Count; i++)
        {
            dots[i].GetComponent<Image>().color = i == index ? dot_On : dot_Off;
        }
    }
}
