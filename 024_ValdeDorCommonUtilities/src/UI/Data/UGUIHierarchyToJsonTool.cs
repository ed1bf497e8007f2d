/*
 * Inspector context-menu helper. SaveJson captures source into a TextAsset held only in jsonAsset,
 * and LoadJson rebuilds that JSON under destinationParent with the lenient loader.
 */
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.Data
{
    public class UGUIHierarchyToJsonTool : MonoBehaviour
    {
        [SerializeField] private GameObject source;
        [SerializeField] private Transform destinationParent;
        [SerializeField] private TextAsset jsonAsset;

        [ContextMenu("SaveJson")]
        private void SaveJson()
        {
            jsonAsset = new TextAsset(KindlingUtils.SaveJson(source));
        }

        [ContextMenu("LoadJson")]
        private void LoadJson()
        {
            KindlingUtils.LoadJson(jsonAsset.text, destinationParent);
        }
    }
}
