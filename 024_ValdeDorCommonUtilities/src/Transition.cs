/*
 * Turns the attached RawImage black when enabled, then fades it to clear 0.1 seconds later.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

[RequireComponent(typeof(RawImage))]
public class Transition : MonoBehaviour
{
    private RawImage _rawImage;

    private void OnEnable()
    {
        // Removed again in OnDisable, so enable cycles never stack handlers.
        SceneManager.activeSceneChanged += FadeOut;

        _rawImage = GetComponent<RawImage>();
        _rawImage.color = Color.black;

        Invoke(nameof(FadeIn), 0.1f);
    }

    private void OnDisable()
    {
        SceneManager.activeSceneChanged -= FadeOut;
    }

    private void FadeIn()
    {
        // Fades over one second of unscaled time, alpha included.
        _rawImage.CrossFadeColor(Color.clear, 1, true, true);
    }

    private void FadeOut(Scene previousScene, Scene newScene)
    {
    }
}
