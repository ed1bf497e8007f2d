/*
 * Lets only one of its videos play at a time: each registered player's started event calls
 * OnPlayerStarted, which pauses every other player in the list. Listed players are subscribed on
 * enable and unsubscribed on disable, and AddPlayer skips null and duplicate players.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;

public class VideoPlayerGroup : MonoBehaviour
{
    public List<VideoPlayer> Players = new List<VideoPlayer>(); 

    private void OnEnable()
    {
        foreach (var player in Players)
        {
            player.started += OnPlayerStarted;
        }
    }
    
    private void OnDisable()
    {
        foreach (var player in Players)
        {
            player.started -= OnPlayerStarted;
        }
    }

    public void AddPlayer(VideoPlayer player)
    {
        if (player == null || Players.Contains(player)) return;
        player.started += OnPlayerStarted;
        Players.Add(player);
    }

    public void RemovePlayer(VideoPlayer player)
    {
        // Removing a player that is not in the list leaves the list unchanged.
        if (player == null) return;
        player.started -= OnPlayerStarted;
        Players.Remove(player);
    }
    
    private void OnPlayerStarted(VideoPlayer source)
    {
        foreach (var player in Players)
        {
            if (player != source)
            {
                player.Pause();
            }
        }
    }
}
