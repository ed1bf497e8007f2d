/*
 * Builds chapters in two passes so they can refer to each other by Guid: the first pass creates
 * every chapter, and the second links their inputs and outputs. Loading a single chapter is
 * rejected because a lone chapter has no set to resolve links against.
 */
using ValdeDor.Common.Assets.Loaders.Common;
using ValdeDor.Common.Assets.Types.Chapters;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace ValdeDor.Common.Assets
{
    class ChapterJsonLoader : JsonLoader<ChapterJsonLoader, Chapter, Chapter.Json>
    {
        public override async Task<Chapter> Load(Chapter.Json json)
        {
            // Links are resolved only against chapters loaded in the same batch.
            throw new NotImplementedException($"Chapters must be constructed en mass to configure interconnectivity");
        }

        public override async Task<IEnumerable<Chapter>> Load(IEnumerable<Chapter.Json> jsons)
        {
            // Keyed by Guid; a duplicate Guid replaces the earlier chapter, and both JSON entries
            // then add their links to the one that remains.
            var dict = new Dictionary<Guid, Chapter>();
            foreach (var json in jsons)
            {
                var chapter = new Chapter();
                json.Apply(chapter);
                dict[json.Guid] = chapter;
            }

            // jsons is enumerated a second time here, so it must yield the same items again.
            foreach (var json in jsons)
            {
                if (!dict.TryGetValue(json.Guid, out var chapter))
                {
                    Debug.LogWarning($"[Book] Could not find chapter {json.Name} ({json.Guid})");
                    continue;
                }

                foreach (var inputGuid in json.Inputs)
                {
                    // A Guid outside this batch is logged and skipped rather than failing the
                    // load.
                    if (dict.TryGetValue(inputGuid, out var inputChapter))
                        chapter.Inputs.Add(inputChapter);
                    else
                        Debug.LogWarning($"[Book] Could not find chapter input {inputGuid} while trying to load chapter {chapter.Name}");
                }

                foreach (var outputGuid in json.Outputs)
                {
                    if (dict.TryGetValue(outputGuid, out var outputChapter))
                        chapter.Outputs.Add(outputChapter);
                    else
                        Debug.LogWarning($"[Book] Could not find chapter output {outputGuid} while trying to load chapter {chapter.Name}");
                }
            }

            // Order follows the dictionary, not necessarily the input sequence.
            return dict.Values;
        }
    }
}
