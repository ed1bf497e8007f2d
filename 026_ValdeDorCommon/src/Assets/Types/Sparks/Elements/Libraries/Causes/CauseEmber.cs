/*
 * Builds a cause whose parameters come from a bundled Ember script chosen by the cause name. The
 * constructor looks for bundled script paths that end with the name plus ".ember" and logs an
 * error when none or several match. ParseEmber reads the chosen file and registers Boolean, Float
 * and String parameters.
 */
using System;
using System.IO;
using System.Linq;
using ValdeDor.Common.Architecture.Behaviors;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Causes
{
    [Guid("bd624085-3518-415c-b718-60cc12f86195")]
    public class CauseEmber : Common.Cause
    {
        private readonly Spark _spark;

        public CauseEmber(Spark spark, string name) : base(spark, name)
        {
            _spark = spark;
            
            // This is a suffix match, so for name "Door" both "a/Door.ember" and
            // "a/OpenDoor.ember" count as matches.
            var files = spark.BundledScripts.Where(x => x.EndsWith(name + ".ember")).ToArray();
            switch (files.Count())
            {
                // With no match, ParseEmber is never called and no parameters are added.
                case 0:
                    Debug.LogError("Failed to locate Ember script for Effect: " + name);
                    break;

                case 1:
                    ParseEmber(files.First());
                    break;

                // With several matches, the error is logged but the first path in bundle order is
                // still parsed.
                default:
                    Debug.LogError("Located multiple Ember scripts for Effect: " + name);
                    ParseEmber(files.First());
                    break;
            }
        }

        private void ParseEmber(string file)
        {
            var script = File.ReadAllText(file);
            AddParams(new Param<bool>("Boolean"), new Param<float>("Float"), new Param<string>("String"));
        }
    }
}
