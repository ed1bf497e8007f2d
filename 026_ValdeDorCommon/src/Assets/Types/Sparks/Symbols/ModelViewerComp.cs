/*
 * Holds a model and a dedicated camera, and keeps the model's rotation and distance in step with
 * its properties. Rotation goes straight to the model's local rotation. Distance is applied as the
 * model's local z, unless autosizing is on; in that case the camera is framed on the model with a
 * margin instead. The model and camera are switched on and off with this component and destroyed
 * with it.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;

namespace ValdeDor.Common.Assets.Types.Sparks.Symbols
{
    public class ModelViewerComp : MonoBehaviour
    {
        public GameObject ActorModel;
        public Camera Camera;

        private Vector3 _modelYpr = Vector3.zero;
        /// <summary>
        /// Stored and applied as Euler degrees through Quaternion.Euler; setting it requires
        /// ActorModel to be assigned.
        /// </summary>
        public Vector3 ModelYPR
        {
            get => _modelYpr;
            set
            {
                _modelYpr = value;
                ActorModel.transform.localRotation = Quaternion.Euler(value.x, value.y, value.z);
            }
        }

        private float _distanceFromCamera;
        public float DistanceFromCamera
        {
            get => _distanceFromCamera;
            set
            {
                // The value is stored even while autosized, so turning autosizing off later
                // restores it through SetAutoSizing.
                _distanceFromCamera = value;

                // triggered on deserialization before autosized value is known;
                if (autosized)
                {
                    return;
                }

                // set the position of the model in the distance and FOV configured
                var position = ActorModel.transform.localPosition;
                // Only z changes; the model's local x and y are kept.
                position.z = value;
                ActorModel.transform.localPosition = position;
            }
        }

        protected bool autosized;

        public bool Autosized
        {
            get => autosized;
            set
            {
                autosized = value;
                // The field is set before SetAutoSizing runs, so turning autosizing off lets the
                // DistanceFromCamera setter apply the stored distance instead of returning early.
                SetAutoSizing(value);
            }
        }

        protected float autosizeMarginSize = 1f;

        public float AutoSizeMargin
        {
            get => autosizeMarginSize;
            set
            {
                autosizeMarginSize = value;
                // A margin change reframes the camera when autosized; otherwise it only reapplies
                // the stored distance.
                SetAutoSizing(autosized);
            }
        }

        private void OnEnable()
        {
            // Model and camera are switched together, keyed on the model's active state; with no
            // model assigned, nothing changes.
            if (ActorModel != null && !ActorModel.activeSelf)
            {
                ActorModel.SetActive(true);
                Camera.enabled = true;
            }
        }

        private void OnDisable()
        {
            if (ActorModel != null && ActorModel.activeSelf)
            {
                ActorModel.SetActive(false);
                Camera.enabled = false;
            }
        }

        private void OnDestroy()
        {
            if (ActorModel != null)
            {
                // The model and the camera's whole GameObject belong to this component and are
                // destroyed with it.
                Destroy(ActorModel);
            }

            if (Camera != null)
            {
                Destroy(Camera.gameObject);
            }
        }

        /// <summary>
        /// Focuses the camera on the model when auto-sized, otherwise reapplies the configured distance
        /// </summary>
        public void SetAutoSizing(bool isAutosized)
        {
            if (!isAutosized)
            {
               // The self-assignment runs the setter, which moves the model back to the stored
               // distance.
               DistanceFromCamera = DistanceFromCamera;
                return;
            }

            UnityUtilities.FocusOn(Camera, ActorModel, autosizeMarginSize);
        }
    }
}
