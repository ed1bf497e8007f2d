/*
 * Shows a 0-to-1 fraction as a bar fill and as a label; P2 multiplies by 100, so 0.4567 reads as
 * 45.67 %.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FillBarControl : MonoBehaviour
{
    [SerializeField]
    internal Image FillBarImage;

    [SerializeField]
    internal TMP_Text FillPercentLabel;

    public void SetFillPercentage(float percentage)
    {
        FillBarImage.fillAmount = percentage;
        FillPercentLabel.text = $"{percentage:P2}";
    }
}
