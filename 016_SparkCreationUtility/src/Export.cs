/*
 * Writes a metadata object as indented JSON to Metadata.txt, exports a GameObject as glTF through
 * glTFast, and zips a folder into one archive. Compress deletes its source folder after zipping,
 * so it comes after everything else has been written into that folder.
 */
using System;
using GLTFast.Export;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using UnityEngine;

public static class Export
{
    public struct Metadata
    {
        public string Guid;
        public string Name;
        public string Type;
        public Dictionary<string, string> KeyVals;
    }

    public static void BuildMetadata(Metadata metadata, string path)
    {
        string json = JsonConvert.SerializeObject(metadata, Formatting.Indented);
        
        // Write JSON file to folder
        File.WriteAllText(Path.Combine(path, "Metadata.txt"), json);
    }

    public static async Task BuildGeometry(GameObject go, string path)
    {
        var export = new GameObjectExport();
        export.AddScene(new[] { go });
        // Awaits the async export, whose continuations need the main thread, so the calling
        // (main) thread is not blocked while the file is written.
        if (!await export.SaveToFileAndDispose(path, default))
        {
            // A failed export is only logged, and the task still completes normally.
            Debug.LogError("Failed to export GLTF from " + go.name + " to " + path);
        }
    }

    public static void Compress(string pathIn, string fileOut)
    {
        if (Directory.Exists(pathIn))
        {
            // CreateFromDirectory throws if the archive already exists, so an earlier archive is
            // removed first.
            if (File.Exists(fileOut))
            {
                File.Delete(fileOut);
            }
            ZipFile.CreateFromDirectory(pathIn, fileOut);
            Directory.Delete(pathIn, true);
        }
        else
        {
            Debug.LogError("Failed to locate source directory: " + pathIn);
        }
    }
}
