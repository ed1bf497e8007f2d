/*
 * Keeps a record of a Book publication that was started but not yet confirmed, as one JSON file
 * per book GUID, module and environment under the app's persistent data folder. Save writes it,
 * Read loads it back and returns null unless it still checks out, and Delete removes it once the
 * publication completes. Matches lets a caller decide whether a retry proposes the same version,
 * fingerprint and policy as the stored attempt.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace Modalities.Ribbon
{
    public sealed class BookPublicationAttempt
    {
        public string BookGuid { get; set; }
        public int ModuleId { get; set; }
        public string Environment { get; set; }
        public string Version { get; set; }
        public string Fingerprint { get; set; }
        public string Policy { get; set; }
        public string ConfirmedAtUtc { get; set; }

        /// <summary>
        /// Versions are compared after parsing, not as text, so a stored "3" matches a proposed
        /// "3.0.0" because both parse to major 3, minor 0, patch 0; an unparsable version on either
        /// side gives false.
        /// </summary>
        public bool Matches(string version, string fingerprint, string policy)
        {
            return Policy == policy && Fingerprint == fingerprint &&
                   BookPublicationVersion.TryParse(Version, out BookPublicationVersion retryVersion) &&
                   BookPublicationVersion.TryParse(version, out BookPublicationVersion proposed) &&
                   retryVersion.CompareTo(proposed) == 0;
        }

        public static BookPublicationAttempt Read(Guid bookGuid, int moduleId, string environment)
        {
            try
            {
                string path = GetPath(bookGuid, moduleId, environment);
                if (!File.Exists(path)) return null;
                BookPublicationAttempt attempt = JsonConvert.DeserializeObject<BookPublicationAttempt>(File.ReadAllText(path));
                // A record whose identity fields differ from the requested ones, whose version
                // does not parse or whose Policy differs from the current
                // BookPublicationPackage.FINGERPRINT_POLICY is treated as absent, as is one with
                // no fingerprint.
                if (attempt == null || attempt.BookGuid != bookGuid.ToString("D") || attempt.ModuleId != moduleId ||
                    attempt.Environment != environment ||
                    !BookPublicationVersion.TryParse(attempt.Version, out _) ||
                    attempt.Policy != BookPublicationPackage.FINGERPRINT_POLICY ||
                    string.IsNullOrEmpty(attempt.Fingerprint))
                {
                    Debug.LogWarning("The pending Book publication record could not be validated.");
                    return null;
                }
                return attempt;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Unable to read pending Book publication: " + exception.Message);
                return null;
            }
        }

        public bool Save()
        {
            try
            {
                // An unparsable BookGuid throws here and is reported as false through the catch.
                string path = GetPath(Guid.Parse(BookGuid), ModuleId, Environment);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a side file first and then swapping it in with File.Replace or
                // File.Move means a failed write leaves any earlier record whole.
                string temporaryPath = path + ".tmp";
                File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(this), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(temporaryPath, path, null);
                else File.Move(temporaryPath, path);
                return true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Unable to retain pending Book publication: " + exception.Message);
                return false;
            }
        }

        public void Delete()
        {
            try { File.Delete(GetPath(Guid.Parse(BookGuid), ModuleId, Environment)); }
            catch (Exception exception) { Debug.LogWarning("Unable to remove completed Book publication record: " + exception.Message); }
        }

        /// <summary>
        /// Hashing the three values joined by newlines gives a fixed 64-character uppercase hex
        /// file name, so the environment text never reaches the path directly and each combination
        /// maps to its own file.
        /// </summary>
        private static string GetPath(Guid bookGuid, int moduleId, string environment)
        {
            using SHA256 hasher = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(string.Format("{0:D}\n{1}\n{2}", bookGuid, moduleId, environment));
            string hash = BitConverter.ToString(hasher.ComputeHash(bytes)).Replace("-", string.Empty);
            return Path.Combine(Application.persistentDataPath, "BookPublicationAttempts", hash + ".json");
        }
    }
}
