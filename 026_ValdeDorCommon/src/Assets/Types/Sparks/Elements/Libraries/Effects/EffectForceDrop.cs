/*
 * Forces the loaded player to let go. It re-enables dropping, releases the grab when this spark's
 * actor is the last grabbed transform, notifies OnChange listeners and fires output 0.
 */
using System;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects {
    [Guid("f2e98e70-b45a-416f-946e-103ef3bf3dda")]
    public class EffectForceDrop : Effect {
        public static Action<Spark> OnChange;
        
        /// <summary>
        /// Read through the singleton on every access, so it follows whichever player is loaded at
        /// that moment.
        /// </summary>
        private Players.PlayerActions Actions => Singleton<AssetCache>.Instance.LoadedPlayer.Actions;

        private readonly Spark _spark;

        public EffectForceDrop(Spark spark) : base(spark, 1) {
            _spark = spark;
        }

        protected override void OnEffect(Param[] @params, ISpark invoker) {
            Actions.AllowDrop = true;
            if (_spark.Actor.transform == Actions.LastGrab) {
                Actions.DoGrabOff();
            }
            OnChange?.Invoke(_spark);

            InvokeOutput(invoker, 0);
        }
    }
}
