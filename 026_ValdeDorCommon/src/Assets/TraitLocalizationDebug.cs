/*
 * A boolean trait labelled "Localization Debug" whose delegates are supplied to the base: the
 * getter returns false, and the setter ignores false and logs a warning for true, storing nothing
 * of its own in either case.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Utilities;
using System;
using UnityEngine;

namespace ValdeDor.Common.Assets
{
    public class TraitLocalizationDebug : TraitAnonymous<bool>
    {
        public TraitLocalizationDebug() : base("Localization Debug", OnGet, OnSet) { }

        public override Guid Guid => new Guid("4609980e-b723-4aaa-96a3-57cb541ce8ca");


        static void OnSet(bool val)
        {
            if (val == false)
            {
                return;
            }
            Debug.LogWarning("TraitLocalizationDebug is currently unavailable");
        }

        static bool OnGet()
        {
            return false;
        }
    }
}
