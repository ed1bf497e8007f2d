/*
 * Keeps a controls object and fetches the loaded player's actor on demand.
 */
using ValdeDor.Common.Utilities;
using UnityEngine;

public class PlayerData : Singleton<PlayerData>
{
    public GameObject Controls;
    /// <summary>
    /// Looked up through the state manager on every read, never cached here.
    /// </summary>
    public GameObject Player => ValdeDor.Common.Manager.State.StateManager.Instance.Assets.LoadedPlayer.Actor;

    public PlayerData()
    {
    }

}
