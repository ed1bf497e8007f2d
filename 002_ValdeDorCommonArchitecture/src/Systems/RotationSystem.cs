/*
 * Declares a rotation system type with only a parameterless constructor and no state.
 */
using Unity.Jobs;
using Unity.Collections;
using ValdeDor.Common.Architecture.Components;
using UnityEngine;

namespace ValdeDor.Common.Architecture.Systems
{
    public class RotationSystem
    {
        public RotationSystem()
        {
        }
    }
}
