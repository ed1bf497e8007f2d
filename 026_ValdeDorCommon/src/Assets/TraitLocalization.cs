/*
 * A boolean "Do Localization" trait tied to one spark. When its value is true, ProcessLocalization
 * looks up content keyed by the spark's GuidInstance through the trait's own LocalizationUtility
 * and applies it according to the spark's type: text for TextViewer and ButtonSymbol, a downloaded
 * image file for ImageViewer. Each instance owns its utility, so the config lookup is cached per
 * trait.
 */
using ValdeDor.Common.Utilities;
using System;
using UnityEngine;
using ValdeDor.Common.Assets.Types.Sparks.Configs;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Sparks.Symbols;
using ValdeDor.Common.Assets.Types.Sparks.Symbols.Interactive;

namespace ValdeDor.Common.Assets
{
    public class TraitLocalization : TraitAnonymous<bool>
    {
        public Action OnLocalized;
        public readonly LocalizationUtility LocalizationUtility = new LocalizationUtility();
        private Types.Sparks.Spark _spark;
        
        public TraitLocalization(Types.Sparks.Spark spark, DelegateSet onSet, bool initialValue = false) : base("Do Localization", onSet, initialValue)
        {
            Initialize(spark);
        }

        public TraitLocalization(Types.Sparks.Spark spark, bool initialValue = false) : base("Do Localization", initialValue)
        {
            Initialize(spark);
        }

        private void Initialize(Types.Sparks.Spark spark)
        {
            _spark = spark;
        }

        public void ProcessLocalization(Action callback = null)
        {
            // Each call runs callback exactly once. With the trait off, or for spark types not
            // handled below, it runs at once and OnLocalized is not raised.
            if (!Value)
            {
                callback?.Invoke();
                return;
            }

            if (_spark is TextViewer text)
            {
                LocalizationUtility.GetLocalizedText(_spark.GuidInstance.ToString(), (success, value) =>
                {
                    if (!success)
                    {
                        // On failure the placeholder text is shown only when the spark carries a
                        // TraitLocalizationDebug whose Value is true; otherwise the current text
                        // stays.
                        var _debug = _spark.GetTrait<TraitLocalizationDebug>();
                        if (_debug != null && _debug.Value)
                        {
                            text._textTrait.SetValue("Localization Data Not Found");
                        }
                        callback?.Invoke();
                        return;
                    }
                    
                    text._textTrait.SetValue(value);
                    callback?.Invoke();
                });
                
                // Raised as soon as the request has been issued, which can be before the text is
                // applied; the callback is what signals that the lookup finished.
                OnLocalized?.Invoke();
                return;
            }
            
            if (_spark is ButtonSymbol buttonSymbol)
            {
                LocalizationUtility.GetLocalizedText(_spark.GuidInstance.ToString(), (success, value) =>
                {
                    if (!success)
                    {
                        var _debug = _spark.GetTrait<TraitLocalizationDebug>();
                        if (_debug != null && _debug.Value)
                        {
                            buttonSymbol.SetText("Localization Data Not Found");
                        }
                        callback?.Invoke();
                        return;
                    }

                    buttonSymbol.SetText(value);
                    callback?.Invoke();
                });
                
                OnLocalized?.Invoke();
                return;
            }
            
            if (_spark is ImageViewer image)
            {
                // Images have no debug placeholder: on failure the current image is left
                // unchanged. On success SetImage receives the downloaded file's path, which
                // LocalizationUtility does not delete.
                LocalizationUtility.GetLocalizedImage(_spark.GuidInstance.ToString(), (success, value) =>
                {
                    if (!success)
                    {
                        callback?.Invoke();
                        return;
                    }
                    
                    image.SetImage(value, true);
                    callback?.Invoke();
                });
                
                OnLocalized?.Invoke();
                return;
            }
            
            callback?.Invoke();
        }

        void ClearRequireUpdate()
        {
            var _reqUpdate = _spark.GetTrait<TraitLocalizationRequiresUpdate>();
            _reqUpdate.Value = false;
        }

        #region IGuid Implementation
        public override Guid Guid => new Guid("314B7BEF-8BF2-4569-96EF-07676A71D0F9");
        #endregion
    }
}
