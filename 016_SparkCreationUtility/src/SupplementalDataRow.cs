/*
 * A data row whose file path lives only in its text field: the browse button fills it, GetFilePath
 * reads it back, and a null path leaves the text unchanged.
 */
using ValdeDor.SparkCreationUtility.Controls;
using UnityEngine;

public class SupplementalDataRow : ToggleableDataRow
{
    [SerializeField]
    private FileBrowserButton browseButton;

    protected override void Start ()
    {
        base.Start ();
        if(browseButton) {
            browseButton.OnFileBrowserClosed += SetFilePath; }
    }

    public string GetFilePath() {
        return textField.text;
    }

    public void SetFilePath(string path) {
        if (path == null) {
            return;
        }

        textField.SetTextWithoutNotify(path);
    }
    
}
