/*
 * Asset holding a serialized list of Spark type descriptions, each with a full type name, a
 * description and a default asset, exposed as a dictionary keyed by full name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValdeDor.SparkCreationUtility.Utilities
{
    [Serializable]
    [CreateAssetMenu(menuName = "Create Spark Type Info List", fileName = "SparkTypeInfoList", order = 0)]
    public class SparkTypeInfoList : ScriptableObject
    {
        [Serializable]
        public class SparkTypeInfo
        {
            [TextArea] public string FullName;
            [TextArea] public string Description;
            public GameObject DefaultAsset;
        }

        [SerializeField]
        private List<SparkTypeInfo> allSparkTypeInformation;

        private Dictionary<string, SparkTypeInfo> _cache = null;
        public Dictionary<string, SparkTypeInfo> AllSparkTypeInfo =>
            _cache ??= allSparkTypeInformation.ToDictionary(x => x.FullName, x => x);
    }
}
