/*
 * Chooses the first scene at startup: a command-line login first, then a deep link, then the
 * default next scene. Start tries each handler in order and stops at the first that returns true,
 * so a handler that returns true must load a scene itself. ProcessCmdArgs and ProcessDeepLink are
 * virtual hooks. The base deep-link handler declines every URL, so only subclasses act on the
 * string from GetDeepLinkParams.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

using ValdeDor.Common.Utilities;

public class LandingManager : MonoBehaviour
{
    private void Start()
    {
        if (ProcessCmdArgs(Environment.GetCommandLineArgs()))
        {
            return;
        }

        if (ProcessDeepLink(GetDeepLinkParams()))
        {
            return;
        }

        SceneManager.LoadSceneAsync(Constants.Scenes.SceneBuildIndexNext);
    }

    protected virtual bool ProcessCmdArgs(string[] args)
    {
        string username = string.Empty;
        string password = string.Empty;
        string domain = string.Empty;

        try
        {
            int count = args.Length;
            // Flags match without regard to case. A repeated flag keeps its last value, and a flag
            // in the last slot has no value and is ignored.
            for (int i = 0; i < count; i++)
            {
                switch (args[i].ToLower())
                {
                    case "-u":
                        if (i + 1 < count) username = args[i + 1];
                        break;
                    case "-p":
                        if (i + 1 < count) password = args[i + 1];
                        break;
                    case "-d":
                        if (i + 1 < count) domain = args[i + 1];
                        break;
                }
            }

            // A login needs both username and password, while the domain is optional.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                NetworkManagerUser.Instance.Login(
                    username,
                    password,
                    (data) =>
                    {
                        // With N as the next-scene index, a failed login loads N. A valid login
                        // with a listed domain loads N+2, and any other valid login loads N+1.
                        int nextScene = Constants.Scenes.SceneBuildIndexNext;
                        if (data.isValid)
                        {
                            if (NetworkManager.URLs.Contains(domain))
                            {
                                NetworkManager.URL = domain;
                                nextScene = Constants.Scenes.SceneBuildIndexNext + 2;
                            }
                            else
                            {
                                nextScene = Constants.Scenes.SceneBuildIndexNext + 1;
                            }
                        }

                        SceneManager.LoadSceneAsync(nextScene);
                    });
                // Returns true before the callback runs, so Start loads nothing itself while the
                // login is pending.
                return true;
            }
        }
        catch
        {
        }

        // Also reached when an exception is thrown while parsing or calling Login.
        return false;
    }

    protected virtual bool ProcessDeepLink(string url)
    {
        return false;
    }

    private string GetDeepLinkParams()
    {
        switch (Application.platform)
        {
            case RuntimePlatform.OSXEditor:
            case RuntimePlatform.OSXPlayer:
            case RuntimePlatform.OSXServer:
                {
                    return Application.absoluteURL;
                }
            case RuntimePlatform.WindowsPlayer:
            case RuntimePlatform.WindowsEditor:
            case RuntimePlatform.WindowsServer:
                {
                    string[] args = System.Environment.GetCommandLineArgs();
                    // Only the first argument after the executable path is checked for the scheme
                    // prefix.
                    if (args.Length > 1 && args[1].StartsWith("bonfire://"))
                    {
                        return args[1];
                    }

                    break;
                }
        }

        // Reached on Windows without a matching argument and on every platform not listed above.
        return string.Empty;
    }
}
