/*
 * Links a localization config to a remote asset API over HTTP. It logs in with a username and
 * password, or re-verifies a stored bearer token. It uploads the text, image and audio of marked
 * sparks as multipart forms and reads back available languages and per-asset download links. It
 * also runs localization on every marked spark. Settings and action buttons are traits whose
 * visibility UpdateTraitsVisibility switches by login state, and the static AuthToken carries the
 * session token across instances. When a chapter finishes loading, a stored token is rechecked and
 * then localization runs.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Sparks.Symbols.Interactive;
using ValdeDor.Common.Assets.Types.Sparks.Utilities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

#endregion

namespace ValdeDor.Common.Assets.Types.Sparks.Configs
{
  public class LocalizationConfigObderex : LocalizationConfig
  {
    #region Variables

    // Base Language
    private const string BaseLanguage = "En";
    /// <summary>
    /// Static, so every instance shares one language; it starts as "En", and the trait setter below
    /// never lets it become empty.
    /// </summary>
    private static string _languageCode = BaseLanguage;

    // SparkLocalization
    public static string AuthToken;
    /// <summary>
    /// API base address; every request URL in this class is this value plus a path.
    /// </summary>
    private TraitAnonymous<string> _traitApiEndpoint;
    private TraitAnonymous<string> _traitApiModuleId;
    private TraitCredential _traitUsername;
    private TraitCredential _traitPassword;
    private TraitAnonymous<Action> _loginActionTrait;
    private TraitAnonymous<Action> _logoutActionTrait;
    private TraitAnonymous<Action> _localizeSparksActionTrait;

    // Spark Fields
    private HttpClient _httpClient;
    private TraitAnonymous<string> _traitAuthToken;
    private TraitAnonymous<string> _traitGetAssetsUrl;
    private TraitAnonymous<string> _traitPostAssetsUrl;

    // Asset loading
    private List<AssetCache.OnSelectedChapterChangeAboutDone> _chapterLoadCallbacks;

    #endregion

    #region Methods

    protected override void Initialize()
    {
      _traitApiEndpoint = new TraitAnonymous<string>("API Endpoint");
      _traitUsername = new TraitCredential("Username");
      _traitPassword = new TraitCredential("Password");
      _loginActionTrait = new TraitAnonymous<Action>("Login", Login);
      _logoutActionTrait = new TraitAnonymous<Action>("Logout", Logout);

      // Module id and token stay hidden until UpdateTraitsVisibility(true) runs after a successful
      // login or token check.
      _traitApiModuleId = new TraitAnonymous<string>("Module Id") { IsVisible = false };
      _traitAuthToken = new TraitCredential("Auth Token") { IsVisible = false };

      // The getter reads the shared static code and the setter ignores null or empty input, so
      // assigning "" keeps "En".
      _traitLanguageCode = new TraitCredential("Language Code", () => { return _languageCode; },
        value =>
        {
          if (!string.IsNullOrEmpty(value))
          {
            _languageCode = value;
          }
        });

      // The URL is rebuilt from endpoint, module id, publish status and language on each read.
      _traitGetAssetsUrl = new TraitAnonymous<string>("Get assets URL", () =>
        {
          return $"{_traitApiEndpoint.Value}/assets/?moduleId={_traitApiModuleId.Value}&status={PublishTarget}&languageCode={_traitLanguageCode.Value}&withVersions=true";
        },
        value =>
        {
          if (!string.IsNullOrEmpty(value))
          {
            _traitGetAssetsUrl.Value = string.Empty;
          }
        });

      // Same write guard as above; the getter only appends "/assets/" to the endpoint.
      _traitPostAssetsUrl = new TraitAnonymous<string>("Post assets URL", () => { return $"{_traitApiEndpoint.Value}/assets/"; },
        value =>
        {
          if (!string.IsNullOrEmpty(value))
          {
            _traitPostAssetsUrl.Value = string.Empty;
          }
        });

      _localizeSparksActionTrait = new TraitAnonymous<Action>("Localize", LocalizeSparks);

      AddTrait(typeof(LocalizationConfig), _traitApiEndpoint);
      AddTrait(typeof(LocalizationConfig), _traitUsername);
      AddTrait(typeof(LocalizationConfig), _traitPassword);
      AddTrait(typeof(LocalizationConfig), _traitAuthToken);
      AddTrait(typeof(LocalizationConfig), _loginActionTrait);
      AddTrait(typeof(LocalizationConfig), _traitApiModuleId);
      AddTrait(typeof(LocalizationConfig), _traitLanguageCode);
      AddTrait(typeof(LocalizationConfig), _traitGetAssetsUrl);
      AddTrait(typeof(LocalizationConfig), _traitPostAssetsUrl);

      // Localize and Logout are registered only after base.Initialize returns, while the other
      // traits are added before it.
      base.Initialize();

      AddTrait(typeof(LocalizationConfig), _localizeSparksActionTrait);
      AddTrait(typeof(LocalizationConfig), _logoutActionTrait);

      // Start in the logged-out layout: credentials and Login shown, module, language, publish,
      // Localize and Logout hidden.
      UpdateTraitsVisibility(false);

      // One client serves every request, so its default headers (JSON Accept here, Bearer auth
      // after login) apply to all calls.
      _httpClient = new HttpClient();
      _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

      // Hooks onto the current chapter preparation's BeforeActivation list if one exists, else the
      // global AssetCache list; the chosen list is kept so DeInitialize removes the handler from
      // the same one.
      _chapterLoadCallbacks = ChapterPreparation.Current?.BeforeActivation ?? Singleton<AssetCache>.Instance.OnSelectedChapterChangeAboutDoneDels;
      _chapterLoadCallbacks.Add(OnChapterLoadAboutDone);

      // Neither URL trait is touched by UpdateTraitsVisibility, so they stay hidden in both login
      // states.
      _traitGetAssetsUrl.IsVisible = false;
      _traitPostAssetsUrl.IsVisible = false;
    }

    protected override void DeInitialize()
    {
      _chapterLoadCallbacks?.Remove(OnChapterLoadAboutDone);
    }

    /// <summary>
    /// Runs on chapter load: a session token left in the static field is copied into the trait and
    /// verified. Localization then runs whether or not that check passed.
    /// </summary>
    private async Task OnChapterLoadAboutDone()
    {
      if (!string.IsNullOrEmpty(AuthToken))
      {
        _traitAuthToken.Value = AuthToken;
        await LoginAsync();
      }

      await LocalizeSparksAsync();
    }

    #region User

    /// <summary>
    /// Synchronous entry point for the Login action trait; the returned task is not awaited.
    /// </summary>
    private void Login()
    {
      LoginAsync();
    }

    /// <summary>
    /// An existing token takes precedence over credentials; with neither, only an error is logged.
    /// </summary>
    private async Task LoginAsync()
    {
      if (!string.IsNullOrEmpty(_traitAuthToken.Value))
      {
        await CheckAuthToken();
      }
      else if (string.IsNullOrEmpty(_traitUsername.Value) || string.IsNullOrEmpty(_traitPassword.Value))
      {
        LogUtility.LogError("Username or Password is an empty field");
      }
      else
      {
        await PostLoginAsync();
      }
    }

    private async Task CheckAuthToken()
    {
      // The Bearer header must be set before the GET so the check request carries the token being
      // tested.
      UpdateAuthHeader();

      var url = _traitApiEndpoint.Value + "/auth/check";
      var (success, message) = await GetRequestAsync(url);

      if (!success)
      {
        LogUtility.LogError("There was a problem with the provided Auth Token: " + message);
        // A rejected token clears the token, credentials, header and session state.
        Logout();
        return;
      }

      LogUtility.Log("Auth token successfully verified.\n" + message);
      SetSessionAuthToken(_traitAuthToken.Value);
      UpdateTraitsVisibility(true);
    }

    /// <summary>
    /// Post to login and retrieve authorization token for API.
    /// </summary>
    private async Task PostLoginAsync()
    {
      // Serialized to a JSON object with "username" and "password" fields.
      var authForm = new
      {
        username = _traitUsername.Value,
        password = _traitPassword.Value
      };

      var loginUrl = _traitApiEndpoint.Value + "/auth/login";
      var (success, message) = await PostRequestAsync(loginUrl, new StringContent(JsonConvert.SerializeObject(authForm)));

      if (success)
      {
        LogUtility.Log("Login Successful!");

        // The response body must be JSON with a "token" field; the token is stored in the trait,
        // the session and the Bearer header.
        var response = JObject.Parse(message);
        _traitAuthToken.Value = response["token"].Value<string>();

        SetSessionAuthToken(_traitAuthToken.Value);

        UpdateAuthHeader();
        UpdateTraitsVisibility(true);
      }
      else
      {
        LogUtility.LogError("Failed to Login: " + message);
        Logout();
      }
    }

    private void Logout()
    {
      // Clears the static session token through SetSessionAuthToken, so it also registers a
      // restore of the earlier value.
      SetSessionAuthToken(string.Empty);

      _traitAuthToken.Value = string.Empty;
      _traitPassword.Value = string.Empty;
      _traitUsername.Value = string.Empty;

      ClearAuthHeader();
      UpdateTraitsVisibility(false);
    }

    private void UpdateTraitsVisibility(bool loggedIn)
    {
      _traitPassword.IsVisible = !loggedIn;
      _traitUsername.IsVisible = !loggedIn;
      _loginActionTrait.IsVisible = !loggedIn;
      _logoutActionTrait.IsVisible = loggedIn;
      _traitApiModuleId.IsVisible = loggedIn;
      _publishActionTrait.IsVisible = loggedIn;
      _traitLanguageCode.IsVisible = loggedIn;
      _localizeSparksActionTrait.IsVisible = loggedIn;
    }

    /// <summary>
    /// Hands WhenActivated an apply action and a revert action. The closure keeps the static value
    /// seen at apply time so the revert can put it back.
    /// </summary>
    private void SetSessionAuthToken(string token)
    {
      string previous = null;

      WhenActivated(() =>
      {
        previous = AuthToken;
        AuthToken = token;
      }, () =>
      {
        AuthToken = previous;
      });
    }

    private void UpdateAuthHeader()
    {
      _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _traitAuthToken.Value);
    }

    private void ClearAuthHeader()
    {
      _httpClient.DefaultRequestHeaders.Authorization = null;
    }
    #endregion

    #region Publish
    public override void LocalizeSparks()
    {
      LocalizeSparksAsync();
    }

    /// <summary>
    /// Gives each marked spark a completion source that its ProcessLocalization callback resolves,
    /// then waits for all of them. With no marked sparks it finishes at once; a spark that never
    /// calls back keeps the task pending.
    /// </summary>
    public async Task LocalizeSparksAsync()
    {
      var localized = new List<Task>();
      foreach (var spark in MarkedSparks())
      {
        var done = new TaskCompletionSource<bool>();
        spark.GetTrait<TraitLocalization>().ProcessLocalization(() => done.TrySetResult(true));
        localized.Add(done.Task);
      }

      await Task.WhenAll(localized);
    }

    /// <summary>
    /// Text viewers and buttons are uploaded as text keyed by their instance GUID; images and audio
    /// go through their own uploaders.
    /// </summary>
    protected override void OnPublish()
    {
      var sparks = MarkedSparks();
      foreach (var text in sparks.OfType<TextViewer>())
      {
        PublishText(text.GuidInstance.ToString(), text._textTrait.Value);
      }

      foreach (var button in sparks.OfType<ButtonSymbol>())
      {
        PublishText(button.GuidInstance.ToString(), button.GetText());
      }

      PublishImages(sparks.OfType<ImageViewer>().ToArray());
      PublishAudio(sparks.OfType<Audio>().ToArray());
    }

    /// <summary>
    /// The loaded sparks whose "Do Localization" trait is on.
    /// </summary>
    private Spark[] MarkedSparks()
    {
      // Comparing with == true drops sparks that have no localization trait as well as those with
      // it off.
      return Singleton<AssetCache>.Instance.LoadedSparks.Where(s => s.GetTrait<TraitLocalization>()?.Value == true).ToArray();
    }

    private void PublishImages(ImageViewer[] images)
    {
      foreach (var image in images)
      {
        var traitImage = image.GetTrait<TraitImageSelected>();
        // Picks the image at the trait's current index and finds its bundled file by a substring
        // match on the name.
        var selectedImage = traitImage.ImagesSelected[traitImage.Value.CurrentIndex];
        var bundleInfo = image.BundledAssetInfos.FirstOrDefault(i => { return i.Name.Contains(selectedImage.name); });

        // With no match, FirstOrDefault gives a default entry whose Name is null. The return also
        // skips every image after this one.
        if (bundleInfo.Name == null)
        {
          Debug.LogError("Failed to find asset for " + selectedImage.name);
          return;
        }
        var path = bundleInfo.Path;

        var bytes = new ByteArrayContent(File.ReadAllBytes(path));
        // The subtype comes from the extension, e.g. "hero.png" gives "image/png".
        bytes.Headers.ContentType = new MediaTypeHeaderValue("image/" + Path.GetExtension(path).TrimStart('.'));

        var form = GenerateFormContent(image.GuidInstance.ToString(), "image", bytes, Path.GetFileName(path));

        PostContent(form, (success, message) =>
        {
          if (!success)
          {
            Debug.Log("Failed: " + message);
            return;
          }

          Debug.Log("Success: " + message);
        });
      }
    }

    private void PublishText(string id, string data)
    {
      // Each call writes the same temp path, but the bytes are read into memory before the upload
      // starts, so a later call overwriting the file does not change this upload.
      var tempDirectory = Path.GetTempPath();
      var textFilePath = Path.Combine(tempDirectory, "text.txt");

      File.WriteAllText(textFilePath, data);

      var bytes = new ByteArrayContent(File.ReadAllBytes(textFilePath));
      bytes.Headers.ContentType = new MediaTypeHeaderValue("text/plain");

      var form = GenerateFormContent(id, "text", bytes, Path.GetFileName(textFilePath));

      PostContent(form, (success, message) =>
      {
        if (!success)
        {
          Debug.Log("Failed: " + message);
          return;
        }

        Debug.Log("Success: " + message);
        // The temp file is deleted only after a successful upload.
        File.Delete(textFilePath);
      });
    }

    private void PublishAudio(Audio[] audioSparks)
    {
      // Each bundled file of each audio spark is sent separately, named GuidFile plus its index:
      // two files under GUID g become "g0" and "g1".
      for (var sparkIndex = 0; sparkIndex < audioSparks.Length; sparkIndex++)
      {
        var audioSpark = audioSparks[sparkIndex];
        for (int i = 0; i < audioSpark.BundledAssetInfos.Length; i++)
        {
          var path = audioSpark.BundledAssetInfos[i].Path;
          var name = $"{audioSpark.GuidFile}{i}";
          PublishAudioClip(name, path);
        }
      }
    }

    private void PublishAudioClip(string id, string path)
    {
      var bytes = new ByteArrayContent(File.ReadAllBytes(path));
      bytes.Headers.ContentType = new MediaTypeHeaderValue(GetMimeType(path));

      var form = GenerateFormContent(id, "audio", bytes, Path.GetFileName(path));

      PostContent(form, (success, message) =>
      {
        if (!success)
        {
          Debug.Log("Failed: " + message);
          return;
        }

        Debug.Log("Success: " + message);
      });
    }

    private static string GetMimeType(string filePath)
    {
      // Lowercased first, so ".MP3" maps to "audio/mpeg"; any extension not listed, ".mid"
      // included, gets the generic binary type.
      string extension = Path.GetExtension(filePath).ToLower();

      switch (extension)
      {
        case ".mp3":
          return "audio/mpeg";
        case ".wav":
          return "audio/wav";
        case ".ogg":
          return "audio/ogg";
        case ".aac":
          return "audio/aac";
        case ".midi":
          return "audio/midi";
        default:
          return "application/octet-stream"; // Default MIME type for unknown audio formats
      }
    }

    #endregion

    #region Form

    /// <summary>
    /// Builds the multipart upload shared by text, image and audio: module, name, type, language
    /// and translation flags, plus the file part.
    /// </summary>
    private HttpContent GenerateFormContent(string name, string type, HttpContent content, string fileName)
    {
      var form = new MultipartFormDataContent();
      form.Add(new StringContent(_traitApiModuleId.Value), "moduleId");
      form.Add(new StringContent(name), "name");
      form.Add(new StringContent(type), "type");
      form.Add(new StringContent(_traitLanguageCode.Value), "languageCode");
      // Status is always the release value here, not PublishTarget as used by the GET URLs.
      form.Add(new StringContent(PublishTargetType.release.ToString()), "status");

      // Leaving this doesn't work. The API is looking for "requires" and and does not yet accept the switch to "required".
      form.Add(new StringContent($"{true}"), "requireTranslation");
      form.Add(new StringContent($"{true}"), "requiresTranslation");

      // The payload goes in the part named "file" with the original file name.
      form.Add(content, "file", fileName);

      return form;
    }

    /// <summary>
    /// All uploads post to "{endpoint}/assets/"; the task is not awaited, so the caller returns
    /// before the response arrives.
    /// </summary>
    private void PostContent(HttpContent content, Action<bool, string> callback)
    {
      var url = _traitApiEndpoint.Value + "/assets/";
      PostRequest(url, content, callback);
    }
    #endregion

    #region HTTPRequest

    public override void GetAvailableLanguages(Action<bool, (string, string)[]> callback)
    {
      // The module id is appended as a path segment, not a query parameter.
      var url = _traitApiEndpoint.Value + "/module/languages/" + _traitApiModuleId.Value;

      GetRequest(url, (success, data) =>
      {
        // On failure only an error is logged and the callback is never invoked.
        if (!success)
        {
          Debug.LogError("Failed to get languages: " + data);
          return;
        }

        var assetsObject = JObject.Parse(data);

        var list = new List<(string, string)>();
        // Reads only the first entry of "statuses" and turns each language into a (displayName,
        // languageCode) pair.
        foreach (var tokenDisplayName in assetsObject["statuses"][0]["languages"].Value<JArray>())
        {
          list.Add((tokenDisplayName["displayName"].Value<string>(), tokenDisplayName["languageCode"].Value<string>()));
        }

        callback?.Invoke(success, list.ToArray());
      });
    }

    public override void SetSelectedLanguage(string languageCode)
    {
      _traitLanguageCode.Value = languageCode;
    }

    public override void GetContent(string assetName, Action<bool, string> callback)
    {
      // Filters by name, module, publish status and language; only the first returned asset is
      // used.
      var url = _traitApiEndpoint.Value + $"/assets/?name={assetName}&moduleId={_traitApiModuleId.Value}&status={PublishTarget}&languageCode={_traitLanguageCode.Value}&withVersions=true";

      GetRequest(url, (success, data) =>
      {
        if (!success)
        {
          // On an HTTP failure the response body is passed through; parse failures below report
          // false with null.
          callback?.Invoke(success, data);
          return;
        }

        var assetsObject = JObject.Parse(data);
        var assets = assetsObject["assets"]?.Value<JArray>();

        if (assets == null || assets.Count == 0)
        {
          LogUtility.LogError("The expected key (assets) was missing. Raw json:\n" + data);
          callback?.Invoke(false, null);
          return;
        }

        var downloadLinkValue = assets[0]["downloadLink"]?.Value<string>();
        if (downloadLinkValue == null)
        {
          LogUtility.LogError("The expected key (downloadLink) was missing. Raw json:\n" + data);
          callback?.Invoke(false, null);
          return;
        }

        callback?.Invoke(true, downloadLinkValue);
      });
    }

    /// <summary>
    /// Callback wrapper over GetRequestAsync; async void, so callers cannot await it.
    /// </summary>
    private async void GetRequest(string url, Action<bool, string> callback)
    {
      var (success, data) = await GetRequestAsync(url);

      callback?.Invoke(success, data);
    }

    /// <summary>
    /// Retries only when GetAsync throws. An error status is returned at once, and after ten
    /// exceptions it yields (false, empty).
    /// </summary>
    private async Task<(bool, string)> GetRequestAsync(string url)
    {
      HttpResponseMessage response = null;
      int times = 0;

      while (times < 10) // Retry 10x if it fails for some reason
      {
        try
        {
          response = await _httpClient.GetAsync(url);
          break; // Request succeeded, exit the loop
        }
        catch
        {
          await Task.Delay(25); // Wait for 25 ms to retry again
        }

        times++;
      }

      if (response == null)
      {
        LogUtility.LogError("Error with GET request: no response");
        return (false, string.Empty);
      }

      // Only 200 counts as success for GET.
      var success = response.StatusCode == System.Net.HttpStatusCode.OK;
      var data = await response.Content.ReadAsStringAsync();

      if (!success)
      {
        LogUtility.LogError("Error with GET request: " + data);
      }

      return (success, data);
    }

    private async Task PostRequest(string url, HttpContent content, Action<bool, string> callback)
    {
      var (success, data) = await PostRequestAsync(url, content);

      callback?.Invoke(success, data);
    }

    /// <summary>
    /// Same retry loop as GetRequestAsync, and the same content object is passed on every attempt.
    /// </summary>
    private async Task<(bool, string)> PostRequestAsync(string url, HttpContent content)
    {
      HttpResponseMessage response = null;
      int times = 0;

      while (times < 10) // Retry 10x if it fails for some reason
      {
        try
        {
          response = await _httpClient.PostAsync(url, content);
          break; // Request succeeded, exit the loop
        }
        catch
        {
          await Task.Delay(25); // Wait for 25 ms to retry again
        }

        times++;
      }

      if (response == null)
      {
        LogUtility.LogError("Error with POST request: no response");
        return (false, string.Empty);
      }

      // POST also accepts 201 Created.
      var success = response.StatusCode == System.Net.HttpStatusCode.OK || response.StatusCode == System.Net.HttpStatusCode.Created;
      var data = await response.Content.ReadAsStringAsync();

      if (!success)
      {
        LogUtility.LogError("Error with POST request: " + data);
      }

      return (success, data);
    }
    #endregion
    #endregion
  }
}
