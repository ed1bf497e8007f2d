/*
 * An asset holding the dialog prefabs that ModalDialogManager picks from by matching
 * DialogStyleName.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.ModalDialogs
{
  [CreateAssetMenu(menuName = "ValdeDor/Modal Windows/Modal Dialog Styles")]
  public class ModalDialogStyles : ScriptableObject
  {
    public List<ModalDialog> ModalDialogStylesList;
  }
}
