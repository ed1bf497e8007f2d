/*
 * Keeps a crosshair graphic shown or hidden and tinted to match the player's camera and app state.
 * ShouldBeShown makes the visibility decision, and ShowCrosshair writes it into the visibility
 * trait. That check runs again on every camera-scheme event, play-mode change and finished chapter
 * change. Each late update, while the crosshair is visible, its color becomes the highlight color
 * if the player's raycast returns a result, or white if it does not. Initialize registers the
 * traits, listeners and late-update callback, and Destroy removes each subscription.
 */
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Manager.Event;
using ValdeDor.Common.Manager.Player;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.UI;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    public class CrosshairSymbol : Symbol
    {
        private Graphic _graphic;

        private EventListenerResponder cameraChangeListener;
        
        private TraitAnonymous<bool> hideOutOfFirstPersonTrait;

        private TraitAnonymous<Color32> highlightColorTrait;
        
        /// <summary>
        /// Checks run in order and the first match wins. XR always hides the crosshair. Authoring
        /// outside play mode shows it. First person shows it. Any other scheme shows it only when
        /// the first-person-only trait is false, so a third-person scheme with the trait true
        /// returns false.
        /// </summary>
        public bool ShouldBeShown(Constants.PlayerCameraScheme scheme)
        {
            if(Singleton<StateData>.Instance.IsInXR)
            {
                return false;
            }
            
            if(Singleton<StateManager>.Instance.Data.CurrentState == Constants.SystemState.Authoring && !Singleton<StateData>.Instance.PlayModeActive)
            {
                return true;
            }
            
            if (scheme == Constants.PlayerCameraScheme.FirstPerson)
            {
                return true;
            }
            
            if(!hideOutOfFirstPersonTrait.Value)
            {
                return true;
            }

            return false;
        }
        
        protected override void Initialize()
        {
            EnforceMutualExclusivity<CrosshairSymbol>();
            
            base.Initialize();
            
            hideOutOfFirstPersonTrait = new TraitAnonymous<bool>("Only Show First Person",true);
            highlightColorTrait = new TraitAnonymous<Color32>("Highlight Color",new Color32());

            // The highlight trait starts at blue, overriding the value it was built with.
            highlightColorTrait.Value = Constants.Colors.Blue;
            
            // Both traits are registered under CrosshairSymbol's type.
            AddTrait(typeof(CrosshairSymbol),hideOutOfFirstPersonTrait);
            AddTrait(typeof(CrosshairSymbol),highlightColorTrait);
            
            // This may find no Graphic, which is why OnLateUpdate checks for null.
            _graphic = Actor.GetCandidateComponentInChildren<Graphic>();

            cameraChangeListener = new EventListenerResponder();
            cameraChangeListener.ActionOnSuccess = (obj) =>
            {
                // Event payloads that are not a camera scheme are ignored.
                if (obj is Constants.PlayerCameraScheme scheme)
                {
                    ShowCrosshair(ShouldBeShown(scheme));
                }
            };
            
            EventManager.AddListener(CommonEventCatalog.ChangeCameraScheme, cameraChangeListener);
            
            // Each subscription made here is removed in Destroy, so any new one needs a matching
            // removal there.
            Singleton<StateData>.Instance.OnPlayModeChanged += OnPlayModeChanged;
            
            Lifecycle.OnLateUpdate(OnLateUpdate);

            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone += OnSelectedChapterChangeDone;
        }

        public override void Destroy()
        {
            base.Destroy();

            EventManager.RemoveListener(CommonEventCatalog.ChangeCameraScheme,cameraChangeListener);

            Singleton<StateData>.Instance.OnPlayModeChanged -= OnPlayModeChanged;
            
            Lifecycle.OnLateUpdateRemove(OnLateUpdate);
            
            Singleton<AssetCache>.Instance.OnSelectedChapterChangeDone -= OnSelectedChapterChangeDone;
        }

        private void OnPlayModeChanged(object sender,bool e)
        {
            // Play-mode and chapter events carry no scheme, so the current scheme is read from
            // PlayerControls.
            ShowCrosshair(ShouldBeShown(PlayerControls.CurrentScheme));
        }

        private void OnSelectedChapterChangeDone(object sender,Chapters.Chapter e)
        {
            ShowCrosshair(ShouldBeShown(PlayerControls.CurrentScheme));
        }
        
        private void OnLateUpdate()
        {
            if (_graphic == null || !_isVisibleTrait.Value)
            {
                return;
            }
            
            var raycast = Singleton<AssetCache>.Instance.LoadedPlayer?.Actions.Raycast(true, true);
            
            // This runs every frame, so it replaces any color set through SetColor while the
            // crosshair is visible.
            _graphic.color = raycast != null ? (Color)highlightColorTrait.Value : Color.white;
        }
        
        public void ShowCrosshair(bool isShown)
        {
            _isVisibleTrait.Value = isShown;
        }
        
        public void SetColor(Color color)
        {
            _graphic.color = color;
        }
    }
}
