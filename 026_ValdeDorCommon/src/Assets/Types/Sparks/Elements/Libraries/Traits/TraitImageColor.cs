/*
 * Colors one given UI Graphic or, when none is given, every Image and RawImage under the spark's
 * actor, with opaque white as the default. The constructor that takes a graphic reads that
 * graphic's current color as the starting value without applying it.
 */
using System;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitImageColor : Common.Trait<Color32>
    {
        private Graphic _image;

        GameObject  Actor;
        public TraitImageColor(Spark spark) : base("Color", new Color32(255, 255, 255, 255))
        {
            Actor = spark.Actor;
            Value = new Color32(255,255,255,255);
        }

        public TraitImageColor(Spark spark, Graphic image) : base("Color", new Color32(255, 255, 255, 255))
        {
            _image = image;
            Actor = spark.Actor;
            _value = image.color;
        }

        public override Guid Guid => new Guid("35b4d933-8f47-4f6b-8a31-2dc1eaf4c255");

        protected override Color32 OnGet()
        {
            return _value;
        }

        protected override void OnSet(Color32 value)
        {
            if (_image != null)
            {
                _image.color = value;
            }
            else
            {
                // Components are looked up on each set, so images added to the actor later are
                // tinted too.
                foreach (var image in Actor.GetCandidateComponentsInChildren<Image>())
                {
                    image.color = value;
                }

                foreach (var image in Actor.GetCandidateComponentsInChildren<RawImage>())
                {
                    image.color = value;
                }
            }

            _value = value;
        }

        /// <summary>
        /// Only changes the target; the current color is not applied until the next set.
        /// </summary>
        public void SetGraphic(Graphic graphic)
        {
            _image = graphic;
        }
    }
}
