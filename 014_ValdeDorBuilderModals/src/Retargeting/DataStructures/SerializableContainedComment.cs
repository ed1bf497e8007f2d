/*
 * Converts a node graph Comment into a serializable record of its guid, text and position. The
 * position comes from UIData when one is stored under the comment's guid; otherwise the comment's
 * own Position is used.
 */
using System;
using UnityEngine;

using ValdeDor.Builder.UI;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Builder.Modals.Retargeting.DataStructures
{
    public class SerializableContainedComment
    {
        public Guid Guid;
        public Vector2 Position;
        public string Value;

        public static implicit operator SerializableContainedComment(Comment comment)
        {
            if (!Singleton<UIData>.Instance.Positions.Values.TryGetValue(comment.Guid, out var position))
            {
                position = comment.Position;
            }

            return new SerializableContainedComment
            {
                Guid = comment.Guid,
                Position = position,
                Value = comment.Value
            };
        }
    }
}
