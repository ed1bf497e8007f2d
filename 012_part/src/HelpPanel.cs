/*
 * Builds the help list at startup by requesting help data and cloning the template container under
 * the parent once per entry, filling each clone's fields and video group.
 */
using UnityEngine;
using UnityEngine.UI;
using ValdeDor.Common.Utilities;

public class HelpPanel : MonoBehaviour
{
    [SerializeField] private GameObject _container;
    [SerializeField] private Transform _containerParent;
    [SerializeField] private VideoPlayerGroup _videoPlayerGroup;

    private void Start()
    {
        NetworkManagerSupport.Instance.GetHelpData(data =>
        {
            foreach (var datum in data.data)
            {
                var instance = Instantiate(_container, _containerParent);
                var helpPanel = instance.GetComponent<HelpPanelContainer>();
                helpPanel.Head = datum.title;
                helpPanel.LinkImg = datum.linkImg;
                helpPanel.LinkVid = datum.linkVid;
                helpPanel.Content = datum.content;
                helpPanel.Group = _videoPlayerGroup;
            }
            // The template is hidden only after cloning, so every clone copies its active state
            // and stays visible.
            _container.SetActive(false);
        });
    }
}
