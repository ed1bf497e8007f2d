/*
 * Serializable identity record for an asset: a guid, a name, a type string and a free-form string
 * dictionary. Author is read from that dictionary under "author" and is empty when the key is
 * absent.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Common
{
    [Serializable]
    public class Metadata
    {
        public Guid Guid;
        public string Name;
        public string Type;
        public string Author
        {
            get
            {
                if (KeyVals != null && KeyVals.TryGetValue("author", out string value))
                    return value;
                else
                    return "";
            }
        }
        public Dictionary<string, string> KeyVals = new Dictionary<string, string>();

        public Metadata()
        {
            Guid = Guid.NewGuid();
            Name = "Default Name";
            Type = "Default Type";
        }

        public static implicit operator Metadata(string json)
        {
            var metadata = Json.Deserialize<Metadata>(json);
            // If the JSON leaves KeyVals null, it is replaced with an empty dictionary, so lookups
            // and Json.Apply merges have a dictionary to work on.
            metadata.KeyVals = metadata.KeyVals ?? new Dictionary<string, string>();
            return metadata;
        }
    }
}
