using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace ValdeDor.Builder.Panels.StepManager
{
    /// <summary>
    /// Small helpers shared by the step manager panel for text cleanup, outcome defaults, parsing
    /// and dropdown state.
    /// </summary>
    internal static class StepManagerHelpers
    {
        /// <summary>
        /// Null, empty or whitespace-only input becomes an empty string; otherwise only outer
        /// whitespace is trimmed and inner line breaks stay.
        /// </summary>
        internal static string NormalizeMultiLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Trim();
        }

        internal static string NormalizeSingleLine(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.Trim();
        }

        /// <summary>
        /// Guarantees an outcome has at least one condition slot so the editor always has a primary
        /// condition to bind; a null outcome is ignored.
        /// </summary>
        internal static void EnsurePrimaryCondition(StepOutcomeDefinition outcome)
        {
            if (outcome == null)
            {
                return;
            }

            outcome.ConditionGroup ??= new List<ConditionDefinition>();
            if (outcome.ConditionGroup.Count == 0)
            {
                outcome.ConditionGroup.Add(new ConditionDefinition());
            }
        }

        /// <summary>
        /// Random hue with fixed saturation and value keeps card colors distinct but equally muted.
        /// </summary>
        internal static Color CreateOutcomeCardColor()
        {
            return Color.HSVToRGB(UnityEngine.Random.value, 0.45f, 0.75f);
        }

        /// <summary>
        /// An alpha of zero marks an unset color, so only outcomes without a visible color get a
        /// new random one.
        /// </summary>
        internal static void EnsureOutcomeCardColor(StepOutcomeDefinition outcome)
        {
            if (outcome == null || outcome.Color.a > 0f)
            {
                return;
            }

            outcome.Color = CreateOutcomeCardColor();
        }

        /// <summary>
        /// Case-sensitive parse; null or empty input returns false with the default value.
        /// </summary>
        internal static bool TryParseEnumValue<TEnum>(string value, out TEnum parsed) where TEnum : struct, Enum
        {
            parsed = default;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return Enum.TryParse(value, false, out parsed);
        }

        internal static Guid ParseGuidOrEmpty(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Guid.Empty;
            }

            // The dropdown's "(None)" entry maps to an empty Guid, as do unparseable strings.
            if (string.Equals(value, "(None)", StringComparison.Ordinal))
            {
                return Guid.Empty;
            }

            return Guid.TryParse(value, out Guid parsed) ? parsed : Guid.Empty;
        }

        internal static bool IsDropdownExpanded(TMP_Dropdown dropdown)
        {
            if (dropdown == null)
            {
                return false;
            }

            // The property is read by reflection, so a dropdown type without a public bool
            // IsExpanded reports false instead of throwing.
            PropertyInfo property = dropdown.GetType().GetProperty("IsExpanded", BindingFlags.Instance | BindingFlags.Public);
            if (property == null || property.PropertyType != typeof(bool))
            {
                return false;
            }

            if (property.GetValue(dropdown, null) is bool expanded)
            {
                return expanded;
            }

            return false;
        }
    }
}
