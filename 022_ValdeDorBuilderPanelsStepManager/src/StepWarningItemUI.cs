/*
 * Shows one warning message in a list and broadcasts its step id through a static event when
 * selected. Init sets the label and loads a tooltip with the message wrapped to lines of at most
 * 80 characters. It enables that tooltip only while the label's text is truncated, checking once
 * right away and again one frame later, after layout.
 */
using System;
using System.Collections;
using System.Text;
using TMPro;
using UnityEngine;

namespace ValdeDor.Builder.Panels.StepManager
{
    /// <summary>
    /// ステップ警告リストの1項目を表示するUIクラスです。
    /// </summary>
    public sealed class StepWarningItemUI : MonoBehaviour
    {
        private const int TOOLTIP_MAX_LINE_LENGTH = 80;

        [SerializeField] private TMP_Text _textLabel;
        [SerializeField] private UnityEngine.UI.Extensions.TooltipTrigger _tooltipTrigger;

        private Guid _boundStepId;

        public static event Action<Guid> OnWarningSelected;

        internal void Init(Guid stepId, string message)
        {
            _boundStepId = stepId;
            // A null message is shown as empty text.
            string messageText = message ?? string.Empty;
            _textLabel.SetText(messageText);
            // Without a tooltip trigger, only the label is set.
            if (_tooltipTrigger == null)
            {
                return;
            }

            // リストのレイアウト確定前でも、サイズに応じた表示ならツールチップを出しません。
            _tooltipTrigger.UpdateTooltip(WrapTooltipText(messageText));
            UpdateTooltipEnabled();
            // Rechecks truncation after the list layout has placed this item.
            StartCoroutine(UpdateTooltipAfterLayout());
        }

        public void Select()
        {
            OnWarningSelected?.Invoke(_boundStepId);
        }

        private IEnumerator UpdateTooltipAfterLayout()
        {
            // LayoutGroup はフレーム末で配置されるため、表示更新を1フレーム待ちます。
            yield return null;
            UpdateTooltipEnabled();
        }

        private void UpdateTooltipEnabled()
        {
            // Regenerates the text mesh so isTextTruncated reflects the current size.
            _textLabel.ForceMeshUpdate();
            _tooltipTrigger.enabled = _textLabel.isTextTruncated;
        }

        private static string WrapTooltipText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Splitting collapses whitespace runs and drops the message's own line breaks, so
            // words are rejoined with single spaces.
            string[] words = text.Split(
                new[] { ' ', '\t', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);
            StringBuilder wrappedText = new StringBuilder(text.Length);
            int currentLineLength = 0;

            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                // Words longer than a line get their own lines in 80-character chunks. Example: a
                // 170-character word gives two full lines, and its last 10 characters start a line
                // of length 10.
                if (word.Length > TOOLTIP_MAX_LINE_LENGTH)
                {
                    if (currentLineLength > 0)
                    {
                        wrappedText.Append('\n');
                        currentLineLength = 0;
                    }

                    int index = 0;
                    for (;
                        word.Length - index > TOOLTIP_MAX_LINE_LENGTH;
                        index += TOOLTIP_MAX_LINE_LENGTH)
                    {
                        wrappedText.Append(word, index, TOOLTIP_MAX_LINE_LENGTH);
                        wrappedText.Append('\n');
                    }

                    wrappedText.Append(word, index, word.Length - index);
                    currentLineLength = word.Length - index;
                    continue;
                }

                // Counts the joining space. Example: a line of length 75 plus a 6-character word
                // gives 82, which is over 80, so the word moves to a new line.
                int nextLineLength = currentLineLength == 0
                    ? word.Length
                    : currentLineLength + 1 + word.Length;
                if (nextLineLength > TOOLTIP_MAX_LINE_LENGTH)
                {
                    wrappedText.Append('\n');
                    currentLineLength = 0;
                }

                if (currentLineLength > 0)
                {
                    wrappedText.Append(' ');
                    currentLineLength++;
                }

                wrappedText.Append(word);
                currentLineLength += word.Length;
            }

            return wrappedText.ToString();
        }
    }
}
