/*
 * Tints every renderer under a spark's actor with one color, keeping material state per renderer
 * so opaque and translucent colors can be swapped. The constructor builds the renderer cache once.
 * With exactly one renderer it starts from that renderer's main color; with several it starts at
 * white and is hidden. Each new value goes through ApplyColor, which rebuilds the cache only when
 * it is empty and then has every RendererState recolor its renderer. Destroy disposes the material
 * instances held by each state before the base teardown.
 */
using System;
using System.Collections.Generic;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitColorize : Common.Trait<Color32>
    {
        private readonly Spark _spark;
        /// <summary>
        /// One entry per renderer found by UpdateRendererCache; ApplyColor treats an empty list as
        /// meaning no cache has been built yet.
        /// </summary>
        private readonly List<RendererState> _rendererStates = new List<RendererState>();
        /// <summary>
        /// Scratch list reused across rebuilds and cleared at the start of each one.
        /// </summary>
        private readonly List<Renderer> _tempRends = new List<Renderer>();

        public override Guid Guid { get; } = new Guid("ce2f6868-ce1f-480c-925e-ab51decd0920");

        public TraitColorize(Spark spark, string label = "Color") : base(label)
        {
            _spark = spark;

            UpdateRendererCache();
            _value = Color.white;

            // Several renderers have no single color to show, so the trait stays white and hidden.
            if (_rendererStates.Count == 1)
            {
                _value = _rendererStates[0].OriginalColor;
            }
            else if (_rendererStates.Count > 1)
            {
                IsVisible = false;
            }
        }

        protected override Color32 OnGet()
        {
            return _value;
        }

        protected override void OnSet(Color32 value)
        {
            // An equal color is ignored, so repeated sets don't touch any material.
            if (value.Equals(_value))
            {
                return;
            }

            _value = value;
            ApplyColor();
        }

        public void ApplyColor()
        {
            // Retries the lookup when none was found earlier, for example because the spark had no
            // actor at construction.
            if (!HasRendererCache())
            {
                UpdateRendererCache();
            }

            ApplyColorToRendererCache();
        }

        private bool HasRendererCache()
        {
            return _rendererStates.Count > 0;
        }

        private void UpdateRendererCache()
        {
            _rendererStates.Clear();
            _tempRends.Clear();

            // Without an actor the cache stays empty, and applying a color does nothing until an
            // actor exists.
            if (!_spark.Actor)
            {
                return;
            }

            _tempRends.AddRange(_spark.Actor.GetCandidateComponentsInChildren<Renderer>());

            foreach (var rend in _tempRends)
            {
                var rendererState = new RendererState(rend);
                _rendererStates.Add(rendererState);
            }
        }

        private void ApplyColorToRendererCache()
        {
            foreach (var rendererState in _rendererStates)
            {
                rendererState.UpdateColor(_value);
            }
        }

        public override void Destroy()
        {
            foreach (var rendererState in _rendererStates)
            {
                rendererState.Dispose();
            }

            base.Destroy();
        }

        /// <summary>
        /// Holds a renderer's own material instance plus a lazily built transparent copy, and
        /// switches the renderer between the two by alpha.
        /// </summary>
        private class RendererState : IDisposable
        {
            private readonly Renderer _renderer;
            private Material _materialInstanceOriginal;
            private Material _materialInstanceTransparent;
            private readonly int _originalColorId;
            public readonly Color OriginalColor;

            public RendererState(Renderer renderer)
            {
                _renderer = renderer;
                // Reading Renderer.material gives this renderer its own material instance, which
                // is why Dispose destroys it.
                _materialInstanceOriginal = renderer.material;

                if (_materialInstanceOriginal.TryGetMainColorPropertyId(out _originalColorId))
                {
                    OriginalColor = _materialInstanceOriginal.GetColor(_originalColorId);
                }
                else
                {
                    OriginalColor = Color.white;
                }
            }

            public void UpdateColor(Color value)
            {
                // A material without the main color property found in the constructor is left
                // untouched.
                if (_materialInstanceOriginal.HasColor(_originalColorId) == false)
                {
                    return;
                }

                if (IsColorTransparent(value))
                {
                    if (!_materialInstanceTransparent)
                    {
                        // Built once, on the first translucent color, with textures and color
                        // copied from the original so it matches apart from alpha.
                        _materialInstanceTransparent = ValdeDor.Common.Utilities.MaterialUtils.URP.SimpleLit.CreateMaterialTransparent();
                        ValdeDor.Common.Utilities.MaterialUtils.URP.SimpleLit.CopyTexturesAndColorTo(_materialInstanceOriginal, _materialInstanceTransparent);
                    }

                    if (_renderer.material != _materialInstanceTransparent)
                    {
                        _renderer.material = _materialInstanceTransparent;
                    }

                    ValdeDor.Common.Utilities.MaterialUtils.URP.SimpleLit.BaseColor.Set(_materialInstanceTransparent, value);
                }
                else
                {
                    // Going back to an opaque color restores the original instance and keeps the
                    // transparent one for later reuse.
                    if (_renderer.material != _materialInstanceOriginal)
                    {
                        _renderer.material = _materialInstanceOriginal;
                    }
                    
                    _materialInstanceOriginal.SetColor(_originalColorId, value);
                }
            }

            /// <summary>
            /// Destroys both instances this state obtained; called from the trait's Destroy.
            /// </summary>
            public void Dispose()
            {
                if (_materialInstanceOriginal)
                {
                    UnityEngine.Object.Destroy(_materialInstanceOriginal);
                }

                if (_materialInstanceTransparent)
                {
                    UnityEngine.Object.Destroy(_materialInstanceTransparent);
                }
            }
            
            /// <summary>
            /// Color32 converts to Color as byte/255. Alpha 242 gives about 0.949 and uses the
            /// transparent material, while 243 gives about 0.953 and stays opaque.
            /// </summary>
            private static bool IsColorTransparent(Color value)
            {
                return value.a < 0.95f;
            }
        }
    }
}
