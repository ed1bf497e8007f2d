/*
 * Builds a publication snapshot of a Book: dependency packages are copied into a working
 * directory, a SHA-256 fingerprint is taken over the Book and those copies, and the version and
 * fingerprint are then written into the Book archive itself. Callers create it with TryCreate, add
 * every Map and Spark with AddDependency, call ComputeFingerprint, and only then EmbedPublication,
 * which refuses to run without a fingerprint. The fingerprint skips exactly the metadata keys that
 * EmbedPublication writes or removes, so fingerprinting the Book again after embedding yields the
 * same value. Dispose deletes the working directory with all copied dependencies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Common;
using ValdeDor.Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Unity.SharpZipLib.Zip;

namespace Modalities.Ribbon
{
    public sealed class BookPublicationPackage : IDisposable
    {
        public const string FINGERPRINT_POLICY = "book-publication.sha256.v1";
        public const string FINGERPRINT_KEY = "PublishedContentHash";
        public const string POLICY_KEY = "PublicationFingerprintPolicy";
        public const string TIMESTAMP_KEY = "LastPublishedAtUtc";
        public const string RECEIPT_VERSION_KEY = "LastPublishedVersion";
        public const string RECEIPT_MODULE_KEY = "LastPublishedModuleId";
        public const string RECEIPT_ENVIRONMENT_KEY = "LastPublishedEnvironment";
        private const string VERSION_KEY = "Version";

        /// <summary>
        /// Map and Spark copies keyed by dependency GUID, each pointing at a file inside the
        /// working directory.
        /// </summary>
        private readonly Dictionary<Guid, string> _maps = new Dictionary<Guid, string>();
        private readonly Dictionary<Guid, string> _sparks = new Dictionary<Guid, string>();
        private readonly string _directory;

        public string BookPath { get; }
        public IReadOnlyDictionary<Guid, string> Maps => _maps;
        public IReadOnlyDictionary<Guid, string> Sparks => _sparks;
        public string Fingerprint { get; private set; }

        public BookPublicationPackage(string directory, string bookPath)
        {
            _directory = directory;
            BookPath = bookPath;
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException become a false result with a
        /// user-facing message; any other exception propagates.
        /// </summary>
        public static bool TryCreate(string directory, string bookPath, out BookPublicationPackage package, out string error)
        {
            package = null;
            error = string.Empty;
            try
            {
                Directory.CreateDirectory(directory);
                package = new BookPublicationPackage(directory, bookPath);
                return true;
            }
            catch (IOException)
            {
                error = "The publication snapshot could not be created. Check local storage and try again.";
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                error = "The publication snapshot could not be created. Check local storage permissions and try again.";
                return false;
            }
        }

        public void AddDependency(Guid guid, string source, bool isMap)
        {
            if (string.IsNullOrEmpty(source) || !File.Exists(source))
                throw new IOException(string.Format("The {0} source file could not be located: {1}.", isMap ? "Map" : "Spark", guid));

            // Copies go into a Maps or Sparks subfolder named by GUID with the source extension
            // kept, overwriting an earlier copy; adding the same GUID twice to one kind makes
            // Dictionary.Add throw.
            string destinationDirectory = Path.Combine(_directory, isMap ? "Maps" : "Sparks");
            Directory.CreateDirectory(destinationDirectory);
            string destination = Path.Combine(destinationDirectory, guid + Path.GetExtension(source));
            File.Copy(source, destination, true);
            (isMap ? _maps : _sparks).Add(guid, destination);
        }

        /// <summary>
        /// The hash covers the policy string, then the Book, then Maps and Sparks each sorted by
        /// ordinal GUID text, so dictionary insertion order cannot change the result; the final
        /// hash is stored as 64 lowercase hex characters.
        /// </summary>
        public void ComputeFingerprint()
        {
            using SHA256 hash = SHA256.Create();
            Write(Encoding.UTF8.GetBytes(FINGERPRINT_POLICY));
            WritePackage("Book", BookPath, true);
            foreach (KeyValuePair<Guid, string> dependency in Maps.OrderBy(dependency => dependency.Key.ToString("D"), StringComparer.Ordinal))
                WritePackage(string.Format("Maps/{0:D}", dependency.Key), dependency.Value, false);
            foreach (KeyValuePair<Guid, string> dependency in Sparks.OrderBy(dependency => dependency.Key.ToString("D"), StringComparer.Ordinal))
                WritePackage(string.Format("Sparks/{0:D}", dependency.Key), dependency.Value, false);
            hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            Fingerprint = BitConverter.ToString(hash.Hash).Replace("-", string.Empty).ToLowerInvariant();

            void WritePackage(string packageName, string path, bool isBook)
            {
                // The package must pass PackageAdmissionService before it is opened; a refusal
                // aborts the whole fingerprint with InvalidDataException.
                PackageAdmissionResult admission = PackageAdmissionService.Admit(path);
                if (!admission.IsSuccess)
                    throw new InvalidDataException("Unable to fingerprint " + packageName + ": " + admission.DeveloperDiagnostic);
                using FileStream stream = File.OpenRead(path);
                using Unity.SharpZipLib.Zip.ZipFile archive = new Unity.SharpZipLib.Zip.ZipFile(stream) { Password = NetworkManager.AuthToken };
                // Only file entries are hashed, in ordinal name order, each preceded by its
                // qualified name such as Maps/<guid>/entry, so identical content under another
                // name hashes differently.
                List<ZipEntry> entries = new List<ZipEntry>();
                foreach (ZipEntry entry in archive)
                    if (entry.IsFile)
                        entries.Add(entry);
                foreach (ZipEntry entry in entries.OrderBy(entry => entry.Name, StringComparer.Ordinal))
                {
                    Write(Encoding.UTF8.GetBytes(packageName + "/" + entry.Name));
                    using Stream input = archive.GetInputStream(entry);
                    using MemoryStream buffer = new MemoryStream();
                    input.CopyTo(buffer);
                    byte[] bytes = buffer.ToArray();
                    // JSON entries and Metadata.txt are parsed and re-serialized in canonical
                    // form, so key order and whitespace do not affect the fingerprint; in the Book
                    // package, Book.json and Metadata.txt first lose their publication keys.
                    if (entry.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ||
                        entry.Name.EndsWith("Metadata.txt", StringComparison.OrdinalIgnoreCase))
                    {
                        JToken token = ParseJson(Encoding.UTF8.GetString(bytes));
                        if (isBook && (entry.Name == "Book.json" || entry.Name == "Metadata.txt"))
                        {
                            RemovePublicationMetadata(token);
                        }
                        bytes = Encoding.UTF8.GetBytes(Canonicalize(token).ToString(Formatting.None));
                    }
                    Write(bytes);
                }
            }

            // Each chunk is prefixed with its decimal byte length and a colon so boundaries are
            // unambiguous: chunks "ab" then "c" hash as "2:ab1:c", while "a" then "bc" hash as
            // "1:a2:bc".
            void Write(byte[] bytes)
            {
                byte[] prefix = Encoding.ASCII.GetBytes(bytes.Length.ToString(CultureInfo.InvariantCulture) + ":");
                hash.TransformBlock(prefix, 0, prefix.Length, prefix, 0);
                hash.TransformBlock(bytes, 0, bytes.Length, bytes, 0);
            }
        }

        /// <summary>
        /// Opens the Book archive in update mode and rewrites both Book.json and Metadata.txt: each
        /// must exist and hold a KeyVals object, which gets the version, fingerprint and policy
        /// while timestamp and receipt keys are dropped.
        /// </summary>
        public void EmbedPublication(string version)
        {
            if (!BookPublicationVersion.TryParse(version, out _) || string.IsNullOrEmpty(Fingerprint))
                throw new InvalidOperationException("A valid version and content fingerprint are required before publishing.");
            using ZipArchive archive = System.IO.Compression.ZipFile.Open(BookPath, ZipArchiveMode.Update);
            foreach (string name in new[] { "Book.json", "Metadata.txt" })
            {
                ZipArchiveEntry entry = archive.GetEntry(name) ?? throw new InvalidDataException("Book is missing " + name + ".");
                JToken token;
                using (StreamReader reader = new StreamReader(entry.Open())) token = ParseJson(reader.ReadToEnd());
                if (!(token["KeyVals"] is JObject values)) throw new InvalidDataException("Book " + name + " has no metadata.");
                values[VERSION_KEY] = version;
                values[FINGERPRINT_KEY] = Fingerprint;
                values[POLICY_KEY] = FINGERPRINT_POLICY;
                values.Remove(TIMESTAMP_KEY);
                values.Remove(RECEIPT_VERSION_KEY);
                values.Remove(RECEIPT_MODULE_KEY);
                values.Remove(RECEIPT_ENVIRONMENT_KEY);
                // The entry is deleted and created again under the same name so its whole content
                // is replaced; the writer is disposed at the end of each loop pass, before the
                // next entry is touched.
                entry.Delete();
                using StreamWriter writer = new StreamWriter(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write(token.ToString(Formatting.None));
            }
        }

        /// <summary>
        /// Reads Metadata.txt through PackageAdmissionService, turning its diagnostic into an
        /// InvalidDataException, and also throws when the metadata or its KeyVals is missing.
        /// </summary>
        public static Metadata ReadMetadata(string path)
        {
            if (!PackageAdmissionService.TryReadMemberText(path, "Metadata.txt", out string text, out string diagnostic, false))
                throw new InvalidDataException(diagnostic);
            Metadata metadata = JsonConvert.DeserializeObject<Metadata>(text);
            if (metadata?.KeyVals == null) throw new InvalidDataException("The remote Book has no readable metadata.");
            return metadata;
        }

        /// <summary>
        /// Date-like strings stay string tokens instead of becoming dates, so they re-serialize as
        /// written, and a repeated property name is an error rather than a silent overwrite.
        /// </summary>
        private static JToken ParseJson(string json)
        {
            using JsonTextReader reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
            return JToken.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
        }

        private static void RemovePublicationMetadata(JToken token)
        {
            if (!(token["KeyVals"] is JObject values)) return;
            foreach (string key in new[] { VERSION_KEY, FINGERPRINT_KEY, POLICY_KEY, TIMESTAMP_KEY, RECEIPT_VERSION_KEY, RECEIPT_MODULE_KEY, RECEIPT_ENVIRONMENT_KEY })
                values.Remove(key);
        }

        /// <summary>
        /// Returns a copy with object properties sorted by ordinal name at every depth; array order
        /// is kept as is, and leaf values are cloned.
        /// </summary>
        private static JToken Canonicalize(JToken token)
        {
            if (token is JObject obj)
            {
                JObject canonical = new JObject();
                foreach (JProperty property in obj.Properties().OrderBy(property => property.Name, StringComparer.Ordinal))
                    canonical.Add(property.Name, Canonicalize(property.Value));
                return canonical;
            }
            if (token is JArray array)
            {
                JArray canonical = new JArray();
                foreach (JToken item in array) canonical.Add(Canonicalize(item));
                return canonical;
            }
            return token.DeepClone();
        }

        public void Dispose()
        {
            if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
        }
    }
}
