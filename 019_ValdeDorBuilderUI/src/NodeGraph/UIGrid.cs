/*
 * Holds serializable snap-grid settings and snaps RectTransforms by rounding their bottom-left
 * corner to the nearest grid point while keeping their size. Every setter goes through SetField,
 * which raises PropertyChanged only when the value really changes. The constructor subscribes
 * SnapAllGroups, so switching snapping on snaps every registered group at once, while switching it
 * off leaves positions alone. The private JsonProperty fields are what gets persisted; the group
 * set is excluded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI;
using Newtonsoft.Json;
using Unity.Mathematics;
using UnityEngine;

namespace ValdeDor.Builder.UI.NodeGraph
{
    [Serializable]
    public class UIGrid : INotifyPropertyChanged
    {
        [JsonProperty] bool isSnapOn = true;
        /// <summary>
        /// Groups listed here are snapped only at the moment IsSnapOn turns true; individual
        /// elements are snapped by TrySnapElement(s) calls.
        /// </summary>
        [JsonIgnore] public HashSet<IEnumerable<IRectTransform>> GroupsToSnapWhenIsSnapOnChanged { get; } = new();
        public bool IsSnapOn
        {
            get => isSnapOn;
            set => SetField(ref isSnapOn, value);
        }

        [JsonProperty] float spacing = 25;
        public float Spacing
        {
            get => spacing;
            set => SetField(ref spacing, value);
        }

        [JsonProperty] Vector2 origin = new(25, 0);
        public Vector2 Origin
        {
            get => origin;
            set => SetField(ref origin, value);
        }

        [JsonProperty] Vector2 cellSize = new(25, 25);
        public Vector2 CellSize
        {
            get => cellSize;
            set => SetField(ref cellSize, value);
        }

        public UIGrid()
        {
            // Newtonsoft assigns the JsonProperty fields directly, so loading saved settings
            // raises no PropertyChanged and triggers no snapping.
            PropertyChanged += SnapAllGroups;
        }

        public void TrySnapElements(IEnumerable<IRectTransform> elements)
        {
            if (!IsSnapOn) return;
            foreach (var element in elements) {
                Snap(element.RT, Corner2D.BottomLeft);
            }
        }

        public void TrySnapElement(IUIElement rt)
        {
            if (IsSnapOn) {
                Snap(rt.RT, Corner2D.BottomLeft);
            }
        }

        void Snap(RectTransform rt, Corner2D corner)
        {
            Rectangle rect = rt.GetParentSpaceRect();
            // Only the chosen corner moves onto the grid; the size is kept, so the opposite corner
            // can end up off-grid.
            rect = Rectangle.CornerSize(Snap(rect.Corner(corner)), rect.Size, corner);
            rt.SetParentSpaceRect(rect);
        }

        Vector2 Snap(float2 position)
        {
            // Example with origin (25,0) and cell (25,25): position (62,13) gives (37,13)/25 =
            // (1.48,0.52), rounds to (1,1), and maps back to (25,25)+(25,0) = (50,25).
            var singlePosition = (position - (float2)Origin) / (float2)CellSize;
            // A zero cell size yields infinity or NaN here; such components become 0, so that axis
            // snaps to the origin.
            singlePosition = math.select(0, singlePosition, math.isfinite(singlePosition));
            return (math.round(singlePosition) * (float2) CellSize) + (float2)Origin;
        }

        void SnapAllGroups(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(IsSnapOn)) return;
            if (!IsSnapOn) return; // Nothing special happens on disable
            foreach (var elements in GroupsToSnapWhenIsSnapOnChanged) {
                TrySnapElements(elements);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Equal values raise no event, so setting IsSnapOn to true when it already is does not
            // re-snap the groups.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
