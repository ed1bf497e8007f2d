/*
 * Shows a folder path below a fixed root as a row of clickable name texts joined by separator
 * texts, taking the text objects from a pool and handing them back to it. Initialize must run
 * first: it builds an inactive template, creates the pool, stores the click callback and
 * normalizes the root to end with one separator. SetBreadcrumbTrail strips the root, splits the
 * rest into folder names, keeps the leading crumbs that already match, releases the others and
 * appends new ones. Clicking a name crumb passes that crumb's full path to the callback.
 */
using ValdeDor.Common.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.UI;

namespace ValdeDor.Common.Framework.Browsers
{
    public class BreadcrumbTrail : MonoBehaviour
    {
        /// <summary>
        /// One entry of the trail; ToString returns Name so string.Join over the trail rebuilds the
        /// relative path from the kept names.
        /// </summary>
        private class Breadcrumb
        {
            public string Name;
            public string Path;
            public TMP_Text TextDisplay;
            public TMP_Text Separator;

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// How should the folders be split
        /// </summary>
        private readonly string SeparatorToken = Path.AltDirectorySeparatorChar.ToString();

        /// <summary>
        /// Once Initialize has run this ends in exactly one separator, which lets Remove(0,
        /// rootPath.Length) cut the whole root off a trail string.
        /// </summary>
        private string rootPath = Path.AltDirectorySeparatorChar.ToString();

        /// <summary>
        /// Holds the paths (for mapping to clicking) of the breadcrumbs
        /// </summary>
        private List<Breadcrumb> currentTrail = new();

        /// <summary>
        /// Get activates a text and Release deactivates it, so released crumbs stay as hidden
        /// children and are reused later.
        /// </summary>
        private ObjectPool<TMP_Text> crumbPool;

        [SerializeField] private GameObject _breadcrumbPrefab;

        private Action<string> onCrumbClick;

        /// <summary>
        /// Initializes the breadcrumbs
        /// </summary>
        /// <param name="root">What directory is the "root" of the breadcrumbs for this sequence</param>
        /// <param name="callback">Selection callback</param>
        public void Initialize(string root, Action<string> callback)
        {
            GameObject crumbPrefab = CreateBreadcrumbPrefab();
            // Instances are parented to this transform, so AddCrumb's sibling ordering decides
            // where each one appears in the row.
            crumbPool = new(() => Instantiate(crumbPrefab, transform).GetComponent<TMP_Text>(),
                             crumb => crumb.gameObject.SetActive(true),
                             crumb => crumb.gameObject.SetActive(false),
                             crumb => Destroy(crumb.gameObject));
            onCrumbClick = callback;
            // Trimming before appending gives one trailing separator whether or not the root
            // already had one, e.g. "Assets/Maps" and "Assets/Maps/" both become "Assets/Maps/".
            rootPath = $"{PathUtility.NormalizePath(root).TrimEnd(Path.AltDirectorySeparatorChar)}{Path.AltDirectorySeparatorChar}";
        }

        public void SetBreadcrumbTrail(string trailString)
        {
            if (!PathUtility.IsSubDirectoryOf(trailString, rootPath))
            {
                Debug.LogError($"Path {trailString} does not start with root {rootPath}. This is not allowed.");
                return;
            }

            // With root "Assets/Maps/" and trail "Assets/Maps/Forest/Cave" this leaves
            // "Forest/Cave", so pathChain is ["Forest", "Cave"].
            trailString = trailString.Remove(0, rootPath.Length);

            var pathChain = trailString.Split(SeparatorToken, StringSplitOptions.RemoveEmptyEntries);
            // Counts the common leading names: an old trail Forest, Lake against the new Forest,
            // Cave gives 1.
            int sharedElements = 0;
            for (int i = 0; i < currentTrail.Count; ++i)
            {
                if (i >= pathChain.Length)
                    break;

                if (pathChain[i] != currentTrail[i].Name)
                    break;

                sharedElements++;
            }

            // We have to delete elements. 
            for (int i = sharedElements; i < currentTrail.Count; ++i)
            { 
                // Each crumb past the shared prefix returns its name text and any separator to the
                // pool.
                crumbPool.Release(currentTrail[i].TextDisplay);
                if (currentTrail[i].Separator)
                {
                    crumbPool.Release(currentTrail[i].Separator);
                    currentTrail[i].Separator = null;
                }
            }

            currentTrail = currentTrail.GetRange(0, sharedElements);

            // The relative path of the kept crumbs with a trailing separator, e.g. "Forest/", or
            // empty when nothing is kept.
            string joinedPath = currentTrail.Count == 0 ? string.Empty : $"{string.Join(Path.AltDirectorySeparatorChar, currentTrail)}{Path.AltDirectorySeparatorChar}";

            // Update all other crumbs
            for (int i = 0; i < pathChain.Length; i++)
            {
                if (i < sharedElements)
                {
                    // Update the separator
                    var lastSeparator = currentTrail[i].Separator;
                    // A kept crumb needs a separator only if a crumb follows it: it gains one when
                    // the trail grows past it and loses one when it becomes the last.
                    if (lastSeparator == null && i != pathChain.Length - 1)
                    {
                        currentTrail[i].Separator = AddCrumb(SeparatorToken);
                    }
                    else if (lastSeparator != null && i == pathChain.Length - 1)
                    {
                        crumbPool.Release(currentTrail[i].Separator);
                        currentTrail[i].Separator = null;
                    }

                    continue;
                }

                string name = pathChain[i];
                // Root "Assets/Maps/", joinedPath "Forest/" and name "Cave" give
                // "Assets/Maps/Forest/Cave/".
                string path = $"{PathUtility.NormalizePath(Path.Combine(rootPath, i == 0 ? name : Path.Combine(joinedPath, name)))}{Path.AltDirectorySeparatorChar}";

                var newText = AddCrumb(name);
                TMP_Text separator = default;
                if (i < pathChain.Length - 1)
                {
                    separator = AddCrumb(SeparatorToken);
                }

                Breadcrumb newCrumb = new()
                {
                    Name = name,
                    Path = path,
                    TextDisplay = newText,
                    Separator = separator,
                };

                var button = newText.GetComponent<Button>();
                // A pooled text may still hold the listener from an earlier use, which would
                // report an old path.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() =>
                {
                        onCrumbClick?.Invoke(newCrumb.Path);
                });

                currentTrail.Add(newCrumb);

                // Extends the relative path so the next new crumb's path includes this name.
                joinedPath = $"{PathUtility.NormalizePath(Path.Combine(joinedPath, name))}{Path.AltDirectorySeparatorChar}";
            }
        }

        private TMP_Text AddCrumb(string crumbText)
        {
            var text = crumbPool.Get();
            text.text = crumbText;
            // Moving the text to the end keeps the row in call order, which is why a name is added
            // before its separator.
            text.transform.SetAsLastSibling();
            LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);

            var button = text.GetComponent<Button>();
            if (!button)
            {
                return text;
            }

            // Separators share the prefab, so their button is turned off, and a reused text that
            // becomes a name gets it turned back on.
            if (crumbText == SeparatorToken)
            {
                button.enabled = false;
                return text;
            }
            button.enabled = true;
            return text;
        }

        private GameObject CreateBreadcrumbPrefab()
        {
            // The copy stays inactive under this transform and serves as the pool's template; its
            // scale is reset to one after keeping world position.
            GameObject breadcrumbPrefab = Instantiate(_breadcrumbPrefab, transform, true);
            breadcrumbPrefab.transform.localScale = Vector3.one;
            breadcrumbPrefab.SetActive(false);

            return breadcrumbPrefab;
        }
    }
}
