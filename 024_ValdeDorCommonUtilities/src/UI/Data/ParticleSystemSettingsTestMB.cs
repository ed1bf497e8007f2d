/*
 * Offers editor context-menu commands that snapshot the source particle systems into settings and
 * apply those settings to the destination systems by matching index.
 */
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValdeDor.Common.Utilities.UI.Data
{
    internal class ParticleSystemSettingsTestMB : MonoBehaviour
    {
        public ParticleSystem[] source;
        public ParticleSystem[] destination;
        public ParticleSystemSettings[] settings;

        [ContextMenu("Save")]
        void Save()
        {
            if (source == null) return;

            settings = new ParticleSystemSettings[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                settings[i] = new ParticleSystemSettings(source[i]);
            }
        }

        [ContextMenu("Load")]
        void Load()
        {
            if (destination == null || settings == null) return;

            var len = Mathf.Min(destination.Length, settings.Length);
            for (int i = 0; i < len; i++)
            {
                // This is a return, not a continue: the first missing destination ends the whole
                // load, so with destinations [a, missing, c] only a is loaded.
                if (!destination[i]) return;

                settings[i]?.Load(destination[i]);
            }
        }
    }
}
