/*
 * Clears the asset cache's SelectedSparks collection whenever this component is disabled,
 * including when its GameObject is deactivated or destroyed.
 */
using ValdeDor.Common.Assets.Types.Sparks;
using ValdeDor.Common.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Common.Utilities.UI
{
    public class OnDisableSparkDeselector : MonoBehaviour
    {
        void OnDisable()
        {
            Singleton<ValdeDor.Common.Assets.Types.Utilities.AssetCache>.Instance.SelectedSparks.Clear();
        }
    }
}
