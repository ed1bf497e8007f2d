/*
 * Saves a chapter into a directory as {guid}.json, then writes its companion files: whatever the
 * registered aux writers return, plus the map and every spark. The chapter file is awaited first;
 * the rest start together and Save completes when all have finished. Aux writers live in a static
 * list shared by all saves and guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets
{
    public static class ChapterWriter
    {
        public static void RegisterAuxWriter(
            Func<Chapter, IEnumerable<(string fileName, string content)>> auxWriter)
        {
            if (auxWriter == null)
            {
                throw new ArgumentNullException(nameof(auxWriter));
            }

            lock (_auxWritersLock)
            {
                _auxWriters.Add(auxWriter);
            }
        }

        /// <summary>
        /// Registration order is kept, and it is the order in which Save invokes the writers.
        /// </summary>
        private static readonly List<Func<Chapter, IEnumerable<(string fileName, string content)>>> _auxWriters =
            new List<Func<Chapter, IEnumerable<(string fileName, string content)>>>();
        private static readonly object _auxWritersLock = new object();

        public static async Task Save(Chapter chapter, string pathToDir)
        {
            var chapterId = chapter.Guid.ToString();
            var chapterFileName = Path.Combine(pathToDir, $"{chapterId}.json");
            var chapterJson = Json.Serialize(new Chapter.Json(chapter));

            // Write the initial chapter file to disk
            await File.WriteAllTextAsync(chapterFileName, chapterJson);

            // write the chapter assets
            var writeTasks = new List<Task>();

            Func<Chapter, IEnumerable<(string fileName, string content)>>[] auxWritersSnapshot;
            lock (_auxWritersLock)
            {
                // Copying under the lock lets writers be registered during a save without
                // disturbing the loop below.
                auxWritersSnapshot = _auxWriters.ToArray();
            }

            foreach (var auxWriter in auxWritersSnapshot)
            {
                // Writers run synchronously within Save; a null result means no files from that
                // writer.
                var auxContent = auxWriter?.Invoke(chapter);
                if (auxContent == null)
                {
                    continue;
                }

                foreach (var (rawFileName, content) in auxContent)
                {
                    var fileName = rawFileName;
                    var fileContent = content;

                    // Blank names are skipped with a warning; null content is written as an empty
                    // file.
                    if (string.IsNullOrWhiteSpace(fileName))
                    {
                        LogUtility.LogWarning("ChapterWriter aux writer returned an empty file name.");
                        continue;
                    }

                    var filePath = Path.Combine(pathToDir, fileName);
                    writeTasks.Add(File.WriteAllTextAsync(filePath, fileContent ?? string.Empty));
                }
            }

            // A selected chapter is saved from its live Map and Sparks objects; otherwise its
            // stored MapJson and SparksJson are written, and in that case MapWriter keeps an
            // existing map file.
            if (chapter.IsSelected)
            {
                writeTasks.Add(MapWriter.Save(chapter.Map, pathToDir));
                foreach (var spark in chapter.Sparks)
                {
                    writeTasks.Add(SparkWriter.Save(spark, pathToDir));
                }
            }
            else
            {
                writeTasks.Add(MapWriter.Save(chapter.MapJson, pathToDir));
                foreach (var sparkJson in chapter.SparksJson)
                {
                    writeTasks.Add(SparkWriter.Save(sparkJson, pathToDir));
                }
            }

            await Task.WhenAll(writeTasks);
        }
    }
}
