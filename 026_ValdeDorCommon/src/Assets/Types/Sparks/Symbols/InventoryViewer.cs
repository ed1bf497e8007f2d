/*
 * Shows an inventory's contents as text, built on TextViewer with one extra update effect and a
 * placeholder line. When the effect fires from an Inventory spark, the whole text is rebuilt from
 * that inventory's items. Any other invoker only logs a warning and leaves the text as it is.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    public class InventoryViewer : TextViewer
    {
        protected override void Initialize()
        {
            // The effect is registered before base.Initialize, and the placeholder is set after
            // it, so it overwrites the "Text" default that TextViewer assigns during its own
            // setup.
            AddEffectDefinition<EffectUpdate>();

            base.Initialize();

            SetText("Inventory: Empty");
        }

        [Guid("9800fc4d-092f-4445-9a52-958a7488fe4c")]
        private class EffectUpdate : Effect
        {
            private readonly InventoryViewer parent;

            public EffectUpdate(Spark spark) : base(spark)
            {
                parent = spark as InventoryViewer;
            }

            protected override void OnEffect(Param[] @params, ISpark invoker)
            {
                if (invoker is Inventory inventory)
                {
                    // Rebuilt from scratch each time, one indented line per item: items named Key
                    // and Map give "Inventory:\n     Key\n     Map\n". An empty inventory gives
                    // only the header, not the "Empty" placeholder.
                    var inventoryText = "Inventory:\n";
                    foreach (var spark in inventory.data)
                    {
                        inventoryText += ("     " + spark.NameInstance + "\n");
                    }
                    parent.SetText(inventoryText);
                }
                else
                {
                    Debug.LogWarning("Attempted to trigger InventoryViewer from non-Inventory");
                }
            }
        }
    }
}
