using System;
using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Sparks;
using UnityEngine;

namespace ValdeDor.Builder.Modalities.Presets
{
    /// <summary>
    /// A group of sparks saved together in a preset package, loaded into the open chapter by
    /// PresetManager. PositionData holds the layout stored with them (null when the package has
    /// none).
    /// </summary>
    public class Preset
    {
        public IReadOnlyList<Spark> Sparks { get; }
        public PresetPositionData PositionData { get; }

        public Preset(IReadOnlyList<Spark> sparks, PresetPositionData positionData)
        {
            Sparks = sparks;
            PositionData = positionData;
        }
    }

    /// <summary>
    /// Contents of a preset's PositionData.json: each spark's ground-plane offset from the drop
    /// point, keyed by spark instance GUID (y is the world z offset).
    /// </summary>
    public class PresetPositionData
    {
        public Dictionary<Guid, Vector2> RelativePositions = new Dictionary<Guid, Vector2>();
    }
}
