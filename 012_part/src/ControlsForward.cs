/*
 * Each click on this Image moves the linked video's playback time forward by ten seconds.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;
using UnityEngine.EventSystems;

[RequireComponent(typeof(Image))]
public class ControlsForward : MonoBehaviour, IPointerClickHandler
{
    [SerializeField] private VideoPlayer _videoPlayer;

    public void OnPointerClick(PointerEventData eventData)
    {
        _videoPlayer.time += 10;
    }
}
