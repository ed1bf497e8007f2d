using UnityEngine;
using TMPro;

public class OutputTMP : MonoBehaviour
{
    public int charLimit = 4096;
    TMP_Text _outputText;
    static OutputTMP _defaultInstance;

    void Awake()
    {
        //if no instance already exists, make this our instance
        if (_defaultInstance == null) _defaultInstance = this;
        //Get reference to our output text component
        _outputText = GetComponent<TMP_Text>();        
    }

    public void PrintLine(string line)
    {
        //Check if we are about to go over the max text limit
        var displayTxt = _outputText.text + "\n" + line;
        if (displayTxt.Length > charLimit)
        {
            //Truncate the start of the text
            displayTxt = displayTxt.Substring(displayTxt.Length - charLimit);
        }

        //Update our output text
        _outputText.text = displayTxt;
    }

    public void Clear()
    {
        _outputText.text = "";
    }

    //Define a static Print method
    public static void Print(string line)
    {
        // Requires some OutputTMP to have already run Awake.
        _defaultInstance.PrintLine(line);
    }
}
