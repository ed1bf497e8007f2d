/*
 * Limits TMP input to digits, minus signs and one decimal separator, using one shared validator
 * instance. Validate inserts each accepted character at the caret itself and moves the caret on; a
 * rejected character changes nothing.
 */
using System;
using TMPro;
using UnityEngine;

namespace ValdeDor.Common.Utilities.UI.UGUIWrappers
{
    // Decimal validator - numbers and at most one decimal separator.
    [System.Serializable]
    class DecimalValidator : TMP_InputValidator
    {
        private static DecimalValidator instance;
        public static DecimalValidator Instance
        {
            get
            {
                if (!instance)
                {
                    // TMP_InputValidator is a ScriptableObject, so it is made with CreateInstance;
                    // the Unity null check also recreates it after it is destroyed.
                    instance = CreateInstance<DecimalValidator>();
                }

                return instance;
            }
        }

        public override char Validate(ref string text, ref int pos, char ch)
        {
            bool valid = false;

            if (char.IsNumber(ch) || ch == '-')
            {
                valid = true;
                Process(ref text, ref pos, ch);
            }
            else if (ch == '.' || ch == ',')
            {
                // Either '.' or ',' counts as the separator, so text "1.5" also rejects a later
                // ','.
                valid = !text.Contains(".") && !text.Contains(",");
                if (valid)
                    Process(ref text, ref pos, ch);
            }

            if (valid)
            {
                pos++;

                return ch;
            }

            // The null character tells the input field that the key was rejected.
            return (char)0;
        }

        private string Process(ref string text, ref int pos, char ch)
        {
            text = text.Insert(pos, ch.ToString());

            return text;
        }
    }
}
