/*
 * Resolves an asset name to a loadable path and loads textures or fonts from it.
 * CheckIfAssetExists tries these in order: an SVG shortcut, an existing file or an http/https URL,
 * a path under the supplemental files folder, and then a file-name match in a caller-supplied
 * list. TryLoadTexture passes the resolved path to LoadTexture, which fetches it with a web
 * request and reports the result through a callback. SVGs get a placeholder texture instead. Font
 * lookup searches the operating system's font paths by name.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace ValdeDor.Common.Utilities
{
    public static class AssetUtility
    {
        public static bool TryLoadTexture(string textureName, string[] assetPathsToCheck, Action<Texture2D> textureLoadedCallback)
        {
            if (CheckIfAssetExists(textureName, out string texturePath, assetPathsToCheck))
            {
                LoadTexture(texturePath, textureLoadedCallback);
                return true;
            }
            return false;
        }

        public static void LoadTexture(string path, Action<Texture2D> callback)
        {
            // SVG paths are never requested; the callback gets the placeholder texture, or null if
            // that resource is missing.
            if (path.EndsWith(".svg"))
            {
                LoadPlaceholderTexture(callback);
                return;
            }
            
            var request = UnityWebRequestTexture.GetTexture(path);
            // The callback runs when the request completes, after LoadTexture has returned; on
            // failure it receives null after the error is logged.
            request.SendWebRequest().completed += _ =>
            {
                if (request.result == UnityWebRequest.Result.Success)
                {
                    var texture = DownloadHandlerTexture.GetContent(request);
                    texture.name = Path.GetFileNameWithoutExtension(path);
                    callback?.Invoke(texture);
                }
                else
                {
                    Debug.LogError($"Error trying to load texture at {path}\n{request.error}\n\n{request.downloadHandler?.error}");
                    callback?.Invoke(null);
                }
            };
        }

        public static void LoadPlaceholderTexture(Action<Texture2D> callback)
        {
            var texture = Resources.Load<Texture2D>("Icons/Placeholder");
            if (texture == null)
            {
                Debug.LogError("[AssetUtility] Could not load SVG file and could not find placeholder texture");
                callback?.Invoke(null);
                return;
            }
			
            Debug.LogWarning("[AssetUtility] Could not load SVG file. Using placeholder texture...");
            callback?.Invoke(texture);
        }

        public static bool CheckIfAssetExists(string value, out string assetPath, string[] assetPaths = null, bool includeProtocol = true)
        {
            if (string.IsNullOrEmpty(value))
            {
                assetPath = string.Empty;
                return false;
            }
            
            // SVG names report success with the name unchanged, so LoadTexture later swaps in the
            // placeholder.
            if (value.EndsWith(".svg"))
            {
                Debug.LogWarning($"File {value} is an SVG. Treating as if it exists to pass to placeholder.");
                assetPath = value;
                return true;
            }
            
            if (TryGetValidAbsolutePath(value, out string path, includeProtocol))
            {
                assetPath = path;
                return true;
            }
            
            // The supplemental-folder lookup runs before the list lookup, so a file found there
            // wins over a list entry with the same name.
            if (!TryGetValidRelativePath(value, out path, includeProtocol))
            {
                if (assetPaths == null || !CheckForAsset(value, assetPaths, out path, includeProtocol))
                {
                    assetPath = string.Empty;
                    return false;
                }
            }
            assetPath = path;
            return true;
        }

        private static bool TryGetValidAbsolutePath(string url, out string path, bool includeProtocol)
        {
            if (File.Exists(url))
            {
                path = (includeProtocol ? "file://" : "") + url;
                return true;
            }
            
            var isValidUrl = Uri.TryCreate(url, UriKind.Absolute, out var absoluteUri);
            if (isValidUrl)
            {
                // Only http and https URLs pass here, and their targets are not checked for
                // existence.
                if (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps)
                {
                    path = url;
                    return true;
                }
            }

            path = string.Empty;
            return false;
        }
        
        private static bool TryGetValidRelativePath(string url, out string validPath, bool includeProtocol = true)
        {
            if (url == null)
            {
                validPath = string.Empty;
                return false;
            }
            
            // Drops a leading slash because Path.Combine returns a rooted second argument
            // unchanged; "/img/a.png" becomes the supplemental folder plus "img/a.png".
            if (url.StartsWith('/'))
            {
                url = url.Substring(1);
            }
            url = Path.Combine(Constants.FileLocations.Supplemental, url);
            
            if (includeProtocol)
            {
                validPath = "file://" + url;
            }
            else
            {
                validPath = url;
            }
            
            // validPath is filled in even when the file is missing, so only the return value tells
            // whether it exists.
            return File.Exists(url);
        }

        private static bool CheckForAsset(string url, string[] assetPaths, out string bundledPath, bool includeProtocol)
        {
            // Tries an exact file-name match first, then a match ignoring extensions, so
            // "logo.jpg" can resolve to "logo.png" in the list; directories are ignored in both
            // passes.
            var foundPath = assetPaths.FirstOrDefault(x => Path.GetFileName(x) == Path.GetFileName(url));
            if (foundPath == null)
            {
                foundPath = assetPaths.FirstOrDefault(x => Path.GetFileNameWithoutExtension(x) == Path.GetFileNameWithoutExtension(url));
                if (foundPath == null)
                {
                    bundledPath = string.Empty;
                    return false;
                }
            }

            if (includeProtocol)
            {
                bundledPath = "file://" + foundPath;
            }
            else
            {
                bundledPath = foundPath;
            }
            
            return url != null;
        }

        public static bool TryFetchOSFont(string fontName, out Font font)
        {
            font = null;
            if (CheckIfFontInstalledOnSystem(fontName, out var path) && File.Exists(path))
            {
                font = new Font(path);
                return true;
            }
            
            return false;
        }

        public static bool CheckIfFontInstalledOnSystem(string fontName, out string fontPath)
        {
            var fonts = Font.GetPathsToOSFonts();
            // Only .ttf and .otf files whose base name equals fontName exactly (case-sensitive)
            // count, and the first match in the returned order wins.
            var index = Array.FindIndex(fonts, x =>
            {
                if (Path.GetFileNameWithoutExtension(x) == fontName)
                {
                    var extension = Path.GetExtension(x);
                    return extension == ".ttf" || extension == ".otf";
                }

                return false;
            });
            if (index != -1)
            {
                fontPath = fonts[index];
                return true;
            }

            fontPath = string.Empty;
            return false;
        }
    }
}
