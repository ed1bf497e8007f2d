/*
 * Fires its output when a chapter change finishes or play mode starts, provided its spark is among
 * the loaded sparks. It subscribes to two shared events in the constructor and unsubscribes in
 * Destroy. OnStart is overloaded so that each event binds to the handler matching its signature.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [DisplayName("Chapter Started")]
    [Guid("9ae6ff5b-8169-439d-80ea-ea9eacb26f5c")]
    public class ModifierStarted : Common.Modifier
    {
        private bool _isDestroyed;

        public ModifierStarted(Spark spark) : base(spark, 1)
        {
            // Removing before adding keeps at most one subscription of this handler from this
            // instance.
            AssetCache.Instance.OnSelectedChapterChangeDone -= OnStart;
            AssetCache.Instance.OnSelectedChapterChangeDone += OnStart;

            StateData.Instance.OnPlayModeChanged -= OnStart;
            StateData.Instance.OnPlayModeChanged += OnStart;
        }

        public override void Destroy()
        {
            // _isDestroyed makes the teardown run only once and also silences handlers that fire
            // after teardown.
            if (_isDestroyed)
            {
                return;
            }

            _isDestroyed = true;

            AssetCache.Instance.OnSelectedChapterChangeDone -= OnStart;
            StateData.Instance.OnPlayModeChanged -= OnStart;

            base.Destroy();
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            InvokeOutput(invoker);
        }

        private void OnStart(object sender, bool isPlayStart)
        {
            // Only the switch into play mode counts; leaving play mode is ignored.
            if (!isPlayStart)
            {
                return;
            }

            InvokeLoadedChapterStart();
        }

        private void OnStart(object sender, Chapter chapter)
        {
            InvokeLoadedChapterStart();
        }

        private void InvokeLoadedChapterStart()
        {
            if (_isDestroyed)
            {
                return;
            }

            // Fires only if this spark is in the loaded set, at most once per event, with the
            // spark itself as invoker.
            foreach (var spark in AssetCache.Instance.LoadedSparks)
            {
                if (spark != Spark)
                {
                    continue;
                }

                InvokeOutput(Spark);
                return;
            }
        }
    }
}
