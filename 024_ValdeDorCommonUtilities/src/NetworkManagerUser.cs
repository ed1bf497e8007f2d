/*
 * Provides a lazily created Unity component for user account actions: login, registration and
 * password reset. Credential login goes through ApexSystem.Login. Its success or failure callback
 * becomes a LoginData that reaches the caller at most once. A successful login also writes the
 * user name, auth token and system version into shared NetworkManager and StateData state. The
 * register and reset-password methods each start a coroutine that posts a form to a URI from
 * GetURI and hands the result to the callback; the verify steps also store the returned auth token
 * when the result is valid. ParseApexLoginResponse turns a raw JSON login reply into a LoginData.
 */
using System;
using System.Collections;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Networking;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TallaVan.Apex;

namespace ValdeDor.Common.Utilities
{
  public class NetworkManagerUser : NetworkManager
  {
    protected override string SubPath { get { return ("User"); } }

    /// <summary>
    /// On first access this creates a GameObject holding the component and caches it in s_self.
    /// Unity's overloaded == reports a destroyed component as null, so a destroyed instance is
    /// replaced by a new one on the next access.
    /// </summary>
    public static NetworkManagerUser Instance
    {
      get
      {
        if (s_self == null)
        {
          GameObject g = new GameObject("NetworkManagerUser");
          s_self = g.AddComponent<NetworkManagerUser>();
        }

        return (s_self);
      }
    }

    /// <summary>
    /// Never contacts a server. It logs a warning and calls the callback with a failure result
    /// before returning.
    /// </summary>
    public void Login(Action<LoginData> callback)
    {
      const string GUEST_MESSAGE = "Guest login is currently unavailable. Please sign in with your Obderex Platform account.";

      Debug.LogWarning(GUEST_MESSAGE);
      callback?.Invoke(CreateLoginFailure(GUEST_MESSAGE));
    }

    /// <summary>
    /// The callback may run later, from whichever ApexSystem callback fires, or synchronously from
    /// the catch block.
    /// </summary>
    public void Login(string username, string password, Action<LoginData> callback)
    {
      // Captured by CompleteLogin so the caller hears at most one result. This holds even if both
      // ApexSystem callbacks fire, or if one fires and the call then throws.
      bool isComplete = false;

      try
      {
        ApexSystem.Login(username, password, (HttpResponseMessage response, ActiveUserInformation user) =>
        {
          // A success reply without user data is still a failure. Its text comes from the HTTP
          // status, e.g. 500 gives "...failed with status 500."
          if (user == null || user.User == null)
          {
            CompleteLogin(CreateLoginFailure(GetHttpFailureMessage(response)));
            return;
          }

          CompleteLogin(UserToLoginData(user));
        },
        (HttpResponseMessage response, FailureResponse failure) =>
        {
          // Null-conditional access keeps this logging from throwing when response or failure is
          // null.
          Debug.LogWarning(string.Format("Obderex Platform login failed. Status: {0}. ", response?.StatusCode) +
            "HTTP code: " + failure?.HttpCode + ". " +
            "Message: " + failure?.Message + ". " +
            "Error: " + failure?.Error + ".");

          CompleteLogin(CreateLoginFailure(GetFailureMessage(response, failure)));
        });
      }
      catch (Exception ex)
      {
        // Catches exceptions thrown while ApexSystem.Login runs, including ones from callbacks it
        // runs before returning. If a result was already delivered, CompleteLogin drops this
        // failure.
        Debug.LogException(ex);
        CompleteLogin(CreateLoginFailure("Obderex Platform login could not be started. Please try again."));
      }

      void CompleteLogin(LoginData result)
      {
        if (isComplete)
        {
          return;
        }

        isComplete = true;
        // A null result is replaced with a generic failure, so the callback never receives null.
        callback?.Invoke(result ?? CreateLoginFailure("Obderex Platform login failed."));
      }
    }

    public void Register(string username, string password, Action<RegisterData> callback)
    {
      // The callback runs when the coroutine's request finishes, not before this method returns.
      // StartCoroutine needs the component's GameObject to be active.
      StartCoroutine(RegisterCoroutine(username, password, callback));
    }

    public void RegisterSend(string username, Action<RegisterData> callback)
    {
      StartCoroutine(RegisterSendCoroutine(username, callback));
    }

    /// <summary>
    /// Unlike Register and RegisterSend, a valid result here also overwrites
    /// NetworkManager.AuthToken.
    /// </summary>
    public void RegisterVerify(string username, string authCode, Action<RegisterData> callback)
    {
      StartCoroutine(RegisterVerifyCoroutine(username, authCode, callback));
    }

    public void ResetPassword(string username, Action<ResetPasswordData> callback)
    {
      StartCoroutine(ResetPasswordCoroutine(username, callback));
    }

    public void ResetPasswordUpdate(string username, string password, string authCode, Action<ResetPasswordData> callback)
    {
      StartCoroutine(ResetPasswordUpdateCoroutine(username, password, authCode, callback));
    }

    public void ResetPasswordVerify(string username, string authCode, Action<ResetPasswordData> callback)
    {
      // Like RegisterVerify, a valid result stores its auth token globally; ResetPassword and
      // ResetPasswordUpdate leave the token alone.
      StartCoroutine(ResetPasswordVerifyCoroutine(username, authCode, callback));
    }

    /// <summary>
    /// Reads the token from ApexSystem.CurrentUser rather than NetworkManager.AuthToken, so after a
    /// verify step the two can differ. With no current user it returns an empty string.
    /// </summary>
    public string GetAuthToken()
    {
      LoginResponseContent user = ApexSystem.CurrentUser;
      return user == null ? string.Empty : user.Token;
    }

    /// <summary>
    /// Posts the hardware field to the "Guest" URI. A valid result stores both tokens, switches the
    /// version to Lite and names the user "Guest".
    /// </summary>
    IEnumerator GuestCoroutine(string hardware, Action<LoginData> callback)
    {
      WWWForm form = new WWWForm();
      form.AddField("hardware", hardware);
      string uri = GetURI("Guest");

      yield return Process<LoginData>(uri, form, (result) =>
      {
        if (result.isValid == true)
        {
          NetworkManager.AuthToken = result.authToken;
          NetworkManager.UserToken = result.userToken;

          Singleton<StateData>.Instance.CurrentVersion = Constants.SystemVersion.Lite;

          // The domains string is split on ';', e.g. "a;b" becomes two URLs.
          NetworkManager.URLs = result.domains.Split(';');
          NetworkManager.Username = ("Guest");
        }

        callback?.Invoke(result);
      });
    }

    /// <summary>
    /// Posts the credentials as JSON and parses the reply with the current URLs as fallback
    /// domains.
    /// </summary>
    IEnumerator LoginCoroutine(string username, string password, Action<LoginData> callback)
    {
      var json = new JObject
      {
        ["login"] = username,
        ["password"] = password
      };

      yield return ProcessJson(APEX_LOGIN_URI, json.ToString(), (response) =>
      {
        LoginData result = ParseApexLoginResponse(response.text, NetworkManager.URLs);

        // Only a blank or generic "Login failed." message is replaced, and only by a non-blank
        // transport error from response.error.
        if (!result.isValid && (string.IsNullOrWhiteSpace(result.message) || result.message == "Login failed."))
        {
          if (!string.IsNullOrWhiteSpace(response.error))
          {
            result.message = response.error;
          }
        }

        if (result.isValid == true)
        {
          NetworkManager.AuthToken = result.authToken;
          // This login path yields no user token, so one from an earlier guest login is cleared.
          NetworkManager.UserToken = string.Empty;

          Singleton<StateData>.Instance.CurrentVersion = Constants.SystemVersion.Stable;

          // Domains here come from the current URLs with blanks removed, so the re-split drops
          // empty entries. For example, {"a", "", "b"} becomes "a;b" and then {"a", "b"}.
          if (!string.IsNullOrWhiteSpace(result.domains))
          {
            NetworkManager.URLs = result.domains.Split(';');
          }

          NetworkManager.Username = username;
        }

        callback?.Invoke(result);
      });
    }

    /// <summary>
    /// Shared by Login's success path. It fills global state as a side effect before building the
    /// result.
    /// </summary>
    internal static LoginData UserToLoginData(ActiveUserInformation user)
    {
      if (user == null || user.User == null)
      {
        return CreateLoginFailure("Obderex Platform login returned no user information.");
      }

      // String concatenation treats a null part as empty, so First "X" with a null Last yields "X
      // ".
      NetworkManager.Username = user.User.First + " " + user.User.Last;
      NetworkManager.AuthToken = user.User.Token;

      Singleton<StateData>.Instance.CurrentVersion = Constants.SystemVersion.Stable;

      // domains joins the current non-blank URLs with ';', e.g. {"a", " ", "b"} gives "a;b".
      return new LoginData
      {
        isProUser = true,
        userToken = string.Empty,
        domains = string.Join(";", (NetworkManager.URLs ?? Array.Empty<string>()).Where(url => !string.IsNullOrWhiteSpace(url))),
        isValid = true,
        isVerified = true,
        message = "Successfully logged in",
        authToken = user.User.Token
      };
    }

    /// <summary>
    /// Every Login failure path builds its result here, so callers always see isValid and
    /// isVerified false. isProUser keeps its field default of true.
    /// </summary>
    static LoginData CreateLoginFailure(string message)
    {
      return new LoginData
      {
        isValid = false,
        isVerified = false,
        message = ObderexPlatformMessageUtility.ToUserFacing(message, "Obderex Platform login failed. Please check your credentials and try again.")
      };
    }

    /// <summary>
    /// A null response gives a generic text. Otherwise the numeric status appears, e.g. 404 gives
    /// "...failed with status 404."
    /// </summary>
    static string GetHttpFailureMessage(HttpResponseMessage response)
    {
      return response == null ? "Obderex Platform login failed. Please try again." : string.Format("Obderex Platform login failed with status {0}.", (int)response.StatusCode);
    }

    /// <summary>
    /// Picks the first usable text in order: failure message, error field, parsed HTTP code, then
    /// the response status. For example, with no message, error "True" and HttpCode "401", the
    /// result is "Obderex Platform login failed with status 401."
    /// </summary>
    static string GetFailureMessage(HttpResponseMessage response, FailureResponse failure)
    {
      string message = ObderexPlatformMessageUtility.ToUserFacing(failure?.Message, string.Empty);

      if (!string.IsNullOrWhiteSpace(message))
      {
        return message;
      }

      string error = failure?.Error;

      // A bare "True" or "False" in Error, in any letter case, is treated as no message, so the
      // check falls through to the HTTP code.
      if (string.Equals(error, bool.TrueString, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(error, bool.FalseString, StringComparison.OrdinalIgnoreCase))
      {
        error = string.Empty;
      }

      message = ObderexPlatformMessageUtility.ToUserFacing(error, string.Empty);

      if (!string.IsNullOrWhiteSpace(message))
      {
        return message;
      }

      int code;

      // HttpCode is text. A null or non-numeric value falls through to the response status.
      if (int.TryParse(failure?.HttpCode, out code))
      {
        return string.Format("Obderex Platform login failed with status {0}.", code);
      }

      return GetHttpFailureMessage(response);
    }

    /// <summary>
    /// The reply is not read for domains; they always come from currentUrls with blank entries
    /// removed.
    /// </summary>
    internal static LoginData ParseApexLoginResponse(string responseText, string[] currentUrls)
    {
      LoginData result = new LoginData()
      {
        isProUser = true,
        userToken = string.Empty,
        domains = string.Join(";", (currentUrls ?? Array.Empty<string>()).Where(url => !string.IsNullOrWhiteSpace(url)))
      };

      // isValid keeps its default of false, so a blank body is always a failure.
      if (string.IsNullOrWhiteSpace(responseText))
      {
        result.message = ("Login failed.");
        return result;
      }

      try
      {
        JObject root = JObject.Parse(responseText);
        // If "user" is missing or is not an object, user is null, and the token and status become
        // null too.
        JObject user = root["user"] as JObject;
        string authToken = user?.Value<string>("authToken");
        string status = user?.Value<string>("status");
        // Keys are tried in the order msg, message, error. An empty string found here is treated
        // as absent by the blank check below.
        string message = root.Value<string>("msg") ?? root.Value<string>("message") ?? root.Value<string>("error");

        bool isEnabled = string.Equals(status, "enabled", StringComparison.OrdinalIgnoreCase);
        bool hasAuthToken = !string.IsNullOrWhiteSpace(authToken);
        bool hasUser = user != null;

        result.authToken = authToken ?? string.Empty;
        // Success needs status "enabled" in any letter case and a non-blank token. For example, a
        // present user with status "disabled" and no server message gives isValid false with
        // "Account is not enabled.". A reply with no user object gives "Login failed.".
        result.isValid = isEnabled && hasAuthToken;
        result.isVerified = result.isValid;
        result.message = !string.IsNullOrWhiteSpace(message)
          ? message
          : isEnabled
            ? "Successfully logged in"
            : hasUser ? "Account is not enabled." : "Login failed.";

        return result;
      }
      catch
      {
        // JObject.Parse throws on text that is not a JSON object, such as an HTML page. That raw
        // text becomes the message, and isProUser is cleared to mark the unparsed reply.
        result.message = responseText;
        result.isProUser = false;
        return result;
      }
    }

    IEnumerator RegisterCoroutine(string username, string password, Action<RegisterData> callback)
    {
      WWWForm form = new WWWForm();
      form.AddField("password", password);
      form.AddField("username", username);

      string uri = GetURI("Register");

      yield return Process<RegisterData>(uri, form, (result) =>
      {
        callback?.Invoke(result);
      });
    }

    IEnumerator RegisterSendCoroutine(string username, Action<RegisterData> callback)
    {
      WWWForm form = new WWWForm();
      form.AddField("username", username);

      string uri = GetURI("RegisterSend");

      yield return Process<RegisterData>(uri, form, (result) =>
      {
        callback?.Invoke(result);
      });
    }

    IEnumerator RegisterVerifyCoroutine(string username, string authCode, Action<RegisterData> callback)
    {
      WWWForm form = new WWWForm();
      form.AddField("authCode", authCode);
      form.AddField("username", username);

      string uri = GetURI("RegisterVerify");

      // The token is only taken from a valid result, so a failed verify keeps the previous
      // NetworkManager.AuthToken.
      yield return Process<RegisterData>(uri, form, (result) =>
      {
        if (result.isValid == true)
        {
          NetworkManager.AuthToken = result.authToken;
        }

        callback?.Invoke(result);
      });
    }

    IEnumerator ResetPasswordCoroutine(string username, Action<ResetPasswordData> callback)
    {
      WWWForm form = new WWWForm();
      form.AddField("username", username);

      string uri = GetURI("ResetPassword");

      yield return Process<ResetPasswordData>(uri, form, (result) =>
      {
        callback?.Invoke(result);
      });
    }

    IEnumerator ResetPasswordUpdateCoroutine(string username, string password, string authCode, Action<ResetPasswordData> callback)
    {
      WWWForm form = new WWWForm();
      form.AddField("authCode", authCode);
      form.AddField("password", password);
      form.AddField("username", username);

      string uri = GetURI("ResetPasswordUpdate");

      yield return Process<ResetPasswordData>(uri, form, (result) =>
      {
        callback?.Invoke(result);
      });
    }

    IEnumerator ResetPasswordVerifyCoroutine(string username, string authCode, Action<ResetPasswordData> callback)
    {
      WWWForm form = new WWWForm();
      form.AddField("authCode", authCode);
      form.AddField("username", username);

      string uri = GetURI("ResetPasswordVerify");

      yield return Process<ResetPasswordData>(uri, form, (result) =>
      {
        if (result.isValid == true)
        {
          NetworkManager.AuthToken = result.authToken;
        }

        callback?.Invoke(result);
      });
    }

    /// <summary>
    /// Result passed to every Login callback. domains holds ';'-separated URLs, and isProUser
    /// defaults to true until a parse failure clears it.
    /// </summary>
    public class LoginData : NetworkManager.Data
    {
      public bool isVerified;
      public bool isProUser = true;

      public string domains = string.Empty;
      public string authToken = string.Empty;
      public string userToken = string.Empty;
    }

    /// <summary>
    /// Result of the register steps. Only RegisterVerify copies authToken into NetworkManager.
    /// </summary>
    public class RegisterData : NetworkManager.Data
    {
      public string authToken = string.Empty;
    }

    /// <summary>
    /// Result of the reset steps. Only ResetPasswordVerify copies authToken into NetworkManager.
    /// </summary>
    public class ResetPasswordData : NetworkManager.Data
    {
      public string authToken = string.Empty;
    }

    const string APEX_LOGIN_URI = "https://apex.tallavan.com/v2/auth/login";
    /// <summary>
    /// Cached component returned by Instance. It is static, so all callers share one component.
    /// </summary>
    static NetworkManagerUser s_self;
  }
}
