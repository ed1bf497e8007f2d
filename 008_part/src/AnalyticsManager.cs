/*
 * Starts Unity Gaming Services from a scene object when they are not yet started, and records a
 * login analytics event. The static login path sets the username as the external user id,
 * initializes the services if needed, starts data collection, then records a custom event without
 * flushing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Analytics;
using Unity.Services.Core;
using UnityEngine;
using UnityEngine.Analytics;

namespace Analytics;

public class AnalyticsManager : MonoBehaviour
{
    Task _initializationTask;

    IEnumerator Start()
    {
        // Skips both initializing and initialized states, so a second instance starts no further
        // initialization.
        if (UnityServices.State != ServicesInitializationState.Uninitialized)
            yield break;

        _initializationTask = UnityServices.InitializeAsync();

        yield return new WaitUntil(() => _initializationTask.IsCompleted);

        if (!_initializationTask.IsCompletedSuccessfully)
        {
            Debug.LogError($"[Analytics Manager] Unity Services initialization failed! {_initializationTask.Exception}");
            yield break;
        }
    }

    public static async void SendLoginEvent(string username)
    {
        UnityServices.ExternalUserId = username;
        if (UnityServices.State != ServicesInitializationState.Initialized)
            await UnityServices.InitializeAsync();

        AnalyticsService.Instance.StartDataCollection();

        Dictionary<string, object> parameters = new()
        {
            { "bonfireUserId", username }
        };

        // The enum member name becomes the event name string, so renaming the member changes the
        // recorded event.
        SendEvent(BonfireAnalyticsEvents.bonfire_Builder_LoggedIn.ToString(), parameters, false);
    }

    /// <summary>
    /// Enviar os eventos de analytics
    /// </summary>
    /// <param name="eventName"></param>
    /// <param name="parameters"></param>
    /// <param name="flush"></param>
    static void SendEvent(string eventName, Dictionary<string, object> parameters, bool flush)
    {
        AnalyticsService.Instance.CustomData(eventName, parameters);
        // Without a flush, the event stays queued until the service uploads its next batch.
        if (flush)
            AnalyticsService.Instance.Flush();
    }
}

public enum BonfireAnalyticsEvents
{
    bonfire_Builder_LoggedIn,
}
