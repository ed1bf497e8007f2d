/*
 * Base for loadable assets whose identity (guid, name, type string) lives in one Metadata object
 * that the read-only properties forward to. Instantiate builds a subclass from the metadata's type
 * string and attaches that metadata, and the nested Json class copies metadata to and from an
 * asset for serialization. Destroy only marks the asset invalid, so subclasses release their own
 * resources before calling it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Common
{
    public abstract class Asset : IName, IGuid 
    {
        public Guid Guid => Metadata.Guid;
        public string Name => Metadata.Name;
        public string Type => Metadata.Type;
        public Metadata Metadata { get; private set; }
        public bool IsValid { get; private set; }

        public virtual void Destroy()
        {
            IsValid = false;
        }

        protected Asset()
        {
            IsValid = true;
            // Every asset starts valid with a fresh random guid and placeholder name and type,
            // which subclass constructors then overwrite.
            Metadata = new Metadata()
            { 
                Guid = Guid.NewGuid(),
                Name = "New Asset",
                Type = "Undefined"
            };
        }

        protected static T Instantiate<T>(Metadata metadata, bool doLog = false) where T : Asset
        {
            var asset = ValdeDor.Common.Utilities.Instantiate.FromString<T>(metadata.Type);
            if (asset != null)
            {
                // The metadata object is attached by reference, so the caller and the asset see
                // each other's later edits.
                asset.Metadata = metadata;
            }
            else if (doLog)
            {
                Debug.LogError("Failed to instantiate: " + metadata.Type + " or ValdeDor.Common.Assets.Types." + metadata.Type);
            }
            return asset;
        }

        public class Json
        {
            public Guid Guid = Guid.Empty;
            public string Name = string.Empty;
            public string Type = string.Empty;
            public Dictionary<string, string> KeyVals = new Dictionary<string, string>();

            public Json()
            {
            }

            public void Apply(Asset asset)
            {
                asset.Metadata.Guid = Guid;
                asset.Metadata.Name = Name;
                asset.Metadata.Type = Type;
                // Keys are merged: matching keys are overwritten, and asset entries absent from
                // KeyVals are kept.
                foreach (var key in KeyVals.Keys)
                {
                    asset.Metadata.KeyVals[key] = KeyVals[key];
                }
            }

            public Json(Asset asset)
            {
                Guid = asset.Metadata.Guid;
                Name = asset.Metadata.Name;
                Type = asset.Metadata.Type;
                // This shares the asset's dictionary instead of copying it, so editing this Json's
                // KeyVals also edits the asset's metadata.
                KeyVals = asset.Metadata.KeyVals;
            }
        }
    }
}
