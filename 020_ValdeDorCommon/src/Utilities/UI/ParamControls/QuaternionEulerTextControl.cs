/*
 * Lets a Vector3 text control edit a Quaternion parameter as Euler angles. Incoming rotations are
 * shown as their eulerAngles, and an edited vector is turned back into a rotation with
 * Quaternion.Euler. The start and end of each axis field's edit session are routed to
 * GetInitialValue and RecordChange.
 */
using UnityEngine;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Common.Utilities.UI.ParamControls
{
    [RequireComponent(typeof(Vector3TextControl))]
    public class QuaternionEulerTextControl : ControlConverter<Quaternion, Vector3>
    {
        Vector3TextControl Vector3Control => Control as Vector3TextControl;

        protected override void Start()
        {
            base.Start();
            Vector3Control.X.EditSessionBeginning += GetInitialValue;
            Vector3Control.X.EditSessionEnded += RecordChange;
            Vector3Control.Y.EditSessionBeginning += GetInitialValue;
            Vector3Control.Y.EditSessionEnded += RecordChange;
            Vector3Control.Z.EditSessionBeginning += GetInitialValue;
            Vector3Control.Z.EditSessionEnded += RecordChange;
        }

        protected override void OnDestroy()
        {
            Vector3Control.X.EditSessionBeginning -= GetInitialValue;
            Vector3Control.X.EditSessionEnded -= RecordChange;
            Vector3Control.Y.EditSessionBeginning -= GetInitialValue;
            Vector3Control.Y.EditSessionEnded -= RecordChange;
            Vector3Control.Z.EditSessionBeginning -= GetInitialValue;
            Vector3Control.Z.EditSessionEnded -= RecordChange;

            base.OnDestroy();
        }

        protected override Quaternion ConvertValue(Vector3 value)
        {
            return Quaternion.Euler(value);
        }

        /// <summary>
        /// Unity reports eulerAngles in the 0 to 360 range, so -30 entered on X converts back as
        /// 330 once the value round-trips.
        /// </summary>
        protected override Vector3 ConvertValue(Quaternion value)
        {
            return value.eulerAngles;
        }
    }
}
