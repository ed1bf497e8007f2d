using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace ValdeDor.Common.Framework.Browsers
{
    /// <summary>
    /// Keeps linked folders in step with the outside folders they were linked to. A linked folder is
    /// a copy inside the browser's tree holding a marker file with the outside folder's path; the
    /// outside folder is watched and every change there is copied in, so the browser's own watchers
    /// and index see the files like any other.
    /// </summary>
    public sealed class SyncWatchdog : IDisposable
    {
        private const string LinkFileName = ".synclink";

        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        private readonly object _syncLock = new object();
        private bool _disposed;

        /// <summary>
        /// Picks up every linked folder under root and brings each up to date.
        /// </summary>
        public SyncWatchdog(string root)
        {
            if (!Directory.Exists(root))
            {
                return;
            }

            foreach (string linkFile in Directory.EnumerateFiles(root, LinkFileName, SearchOption.AllDirectories))
            {
                string mirror = Path.GetDirectoryName(linkFile);
                string source = File.ReadAllText(linkFile).Trim();
                Watch(source, mirror);
                Task.Run(() => Sync(source, mirror));
            }
        }

        public static bool IsSyncLink(string path)
        {
            return File.Exists(Path.Combine(path, LinkFileName));
        }

        /// <summary>
        /// Links the outside folder target into currentDir under the target's name (numbered if the
        /// name is taken) and copies its contents in.
        /// </summary>
        public void AddPath(string currentDir, string target)
        {
            string source = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string name = new DirectoryInfo(source).Name;
            string mirror = Path.Combine(currentDir, name);
            for (int affix = 1; Directory.Exists(mirror) || File.Exists(mirror); affix++)
            {
                mirror = Path.Combine(currentDir, $"{name} ({affix})");
            }

            Directory.CreateDirectory(mirror);
            File.WriteAllText(Path.Combine(mirror, LinkFileName), source);
            Sync(source, mirror);
            Watch(source, mirror);
        }

        public void Dispose()
        {
            lock (_watchers)
            {
                _disposed = true;
                foreach (FileSystemWatcher watcher in _watchers)
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                _watchers.Clear();
            }
        }

        private void Watch(string source, string mirror)
        {
            if (!Directory.Exists(source))
            {
                Debug.LogWarning($"Linked folder source not found: {source}");
                return;
            }

            var watcher = new FileSystemWatcher(source)
            {
                IncludeSubdirectories = true,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
            };
            FileSystemEventHandler onChange = (_, _) => Sync(source, mirror);
            watcher.Created += onChange;
            watcher.Changed += onChange;
            watcher.Deleted += onChange;
            watcher.Renamed += (_, _) => Sync(source, mirror);

            lock (_watchers)
            {
                if (_disposed)
                {
                    watcher.Dispose();
                    return;
                }
                _watchers.Add(watcher);
                watcher.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Copies new and newer files from source into mirror and removes from mirror what source no
        /// longer has. A removed link (mirror deleted) or a missing source is left alone.
        /// </summary>
        private void Sync(string source, string mirror)
        {
            lock (_syncLock)
            {
                if (_disposed || !Directory.Exists(source) || !IsSyncLink(mirror))
                {
                    return;
                }

                try
                {
                    foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                    {
                        string destination = Path.Combine(mirror, Path.GetRelativePath(source, file));
                        if (File.Exists(destination) && File.GetLastWriteTimeUtc(destination) >= File.GetLastWriteTimeUtc(file))
                        {
                            continue;
                        }
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        File.Copy(file, destination, true);
                    }

                    string linkFile = Path.Combine(mirror, LinkFileName);
                    foreach (string file in Directory.EnumerateFiles(mirror, "*", SearchOption.AllDirectories).ToList())
                    {
                        if (file != linkFile && !File.Exists(Path.Combine(source, Path.GetRelativePath(mirror, file))))
                        {
                            File.Delete(file);
                        }
                    }

                    // Deepest folders first, so a folder is empty by the time it is removed.
                    foreach (string directory in Directory.EnumerateDirectories(mirror, "*", SearchOption.AllDirectories)
                                 .OrderByDescending(d => d.Length).ToList())
                    {
                        if (!Directory.Exists(Path.Combine(source, Path.GetRelativePath(mirror, directory))))
                        {
                            Directory.Delete(directory, true);
                        }
                    }
                }
                catch (IOException exception)
                {
                    // A file still being written outside is picked up by its next change event.
                    Debug.LogWarning($"Linked folder sync failed: {exception.Message}");
                }
            }
        }
    }
}
