/*
 * Unity UI Toggle that also exposes a public TextMeshPro text field.
 */
using TMPro;
using UnityEngine.UI;

public class ToggleableSelectText : Toggle
{
    public TMP_Text Text;
}
