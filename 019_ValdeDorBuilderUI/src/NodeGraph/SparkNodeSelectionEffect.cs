/*
 * Shows the image only while the spark is in AssetCache's selected sparks. The check reruns on
 * every change to that collection while the component is enabled, and whenever Init is called.
 */
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using System;
using System.Collections.Specialized;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValdeDor.Builder.UI.NodeGraph
{
    public class SparkNodeSelectionEffect : UIBehaviour
    {
        [SerializeField]
        private Image image;

        private Spark spark;

        protected override void Awake()
        {
            base.Awake();
            Check.Dependency(this, image);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // The subscription only lasts while the component is enabled. Selection changes made
            // while it is disabled show up at the next change or Init.
            AssetCache.Instance.SelectedSparks.CollectionChanged += UpdateEffect;
        }

        protected override void OnDisable()
        {
            AssetCache.Instance.SelectedSparks.CollectionChanged -= UpdateEffect;
            base.OnDisable();
        }

        /// <summary>
        /// Applies the current selection state at once, instead of waiting for the next change to
        /// the collection.
        /// </summary>
        public void Init(Spark spark)
        {
            this.spark = spark;
            UpdateEffect();
        }

        private void UpdateEffect(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateEffect();
        }

        private void UpdateEffect()
        {
            // Each update rechecks membership in the whole selection and ignores what the event
            // says changed.
            image.gameObject.SetActive(AssetCache.Instance.SelectedSparks.Contains(spark));
        }
    }
}
