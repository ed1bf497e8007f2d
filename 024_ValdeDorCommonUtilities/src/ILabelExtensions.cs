/*
 * Label comparison helpers. FindByLabel scans once and returns the first item whose current label
 * matches case-insensitively. Failing that, it returns the first item whose former labels contain
 * the label, so a current-label match anywhere wins over an earlier former-label match.
 */
using System.Collections.Generic;

namespace ValdeDor.Common.Utilities
{
    public static class ILabelExtensions
    {
        public static bool LabelEquals(this ILabel a, ILabel b)
        {
            return a.Label.Equals(b.Label);
        }

        public static T FindByLabel<T>(this IEnumerable<T> items, string label) where T : class, ILabel
        {
            if (items == null) return null;

            T formerMatch = null;

            foreach (var item in items)
            {
                if (item == null)
                    continue;

                if (string.Equals(item.Label, label, System.StringComparison.OrdinalIgnoreCase))
                    return item;

                // Former labels are checked only until one former match is found; later items are
                // still scanned for a current-label match.
                if (formerMatch == null && item is IHaveFormerLabels former && former.FormerLabels != null)
                {
                    for (int i = 0; i < former.FormerLabels.Count; i++)
                    {
                        if (string.Equals(former.FormerLabels[i], label, System.StringComparison.OrdinalIgnoreCase))
                        {
                            formerMatch = item;
                            break;
                        }
                    }
                }
            }

            return formerMatch;
        }
    }
}
