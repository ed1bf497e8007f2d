/*
 * Sends a form POST as a Unity coroutine that yields once per frame, reporting progress and
 * retrying failed attempts. A caller fills a NetworkRequestParams and runs
 * SendPOSTRequestCoroutine with it. Each frame the coroutine polls the request and pushes a
 * progress string to OnUpdateAction. It ends by calling the success or failure callback.
 */
using System;
using System.Collections;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using UnityEngine;
using UnityEngine.Networking;

public static class NetworkRequestManager
{
    public class NetworkRequestParams
    {
        public enum UpdateTypeEnum
        {
            Dots,
            Percentage
        }

        //request params
        public string URL;
        public WWWForm Form;
        public Action<UnityWebRequest> OnCompleteSuccessCallback;
        public Action<UnityWebRequest, string> OnCompleteFailedCallback;
        public Action<string> OnUpdateAction;
        public UpdateTypeEnum UpdateType;
        public DownloadHandler Handler;
        /// <summary>
        /// Zero disables the timeout; any other value limits each attempt on its own, timed from
        /// that attempt's send.
        /// </summary>
        public int MaxSecondsBeforeTimeout;
    }
    
    public static IEnumerator SendPOSTRequestCoroutine(NetworkRequestParams parameters)
    {
        // Counts down from 10 to 0, so up to 11 attempts are made, and only the last failure
        // reaches OnCompleteFailedCallback.
        int retryCount = 10;
        NetworkRequestParams.UpdateTypeEnum updateType = parameters.UpdateType;

        while (retryCount >= 0)
        {
            // Disposed at the end of every loop pass, including break and yield break, so
            // callbacks must read the request before they return.
            using var www = UnityWebRequest.Post(parameters.URL, parameters.Form);

            if (parameters.Handler != null)
            {
                www.downloadHandler = parameters.Handler;
            }

            var op = www.SendWebRequest();

            //timeout monitor
            var timer = Stopwatch.StartNew();

            while (!op.isDone)
            {
                if (parameters.MaxSecondsBeforeTimeout != 0)
                {
                    // A timeout ends the coroutine at once, without retrying, even if attempts
                    // remain.
                    if (timer.Elapsed.TotalSeconds > parameters.MaxSecondsBeforeTimeout)
                    {
                        string error = $"Timed out after {parameters.MaxSecondsBeforeTimeout} seconds while sending request to {parameters.URL}";
                        Debug.LogError(error);
                        parameters.OnCompleteFailedCallback?.Invoke(www, error);
                        yield break;
                    }
                }

                // Dots shows elapsed whole seconds mod 4, e.g. 6 s gives 2 dots; Percentage
                // formats downloadProgress, e.g. 0.5 as 50.00 %.
                string updateString = updateType == NetworkRequestParams.UpdateTypeEnum.Dots ?
                    new string('.', timer.Elapsed.Seconds % 4) 
                    : www.downloadProgress.ToString("P2");

                parameters.OnUpdateAction?.Invoke(updateString);

                yield return null;
            }

            if (www.result == UnityWebRequest.Result.Success)
            {
                parameters.OnCompleteSuccessCallback?.Invoke(www);
                break;
            }
            
            if (retryCount > 0)
            {
                // The caller's handler is kept for the next attempt.
                www.disposeDownloadHandlerOnDispose = parameters.Handler == null;
                // Waits one frame, then builds a fresh request from the same URL, Form and
                // Handler.
                yield return null;
            }
            else
            {
                var error = $"Web Request Result was not successful. {www.result}, error: {www.error}";
                Debug.LogError(error);
                parameters.OnCompleteFailedCallback?.Invoke(www, error);
                break;
            }

            retryCount--;
        }
    }
}
