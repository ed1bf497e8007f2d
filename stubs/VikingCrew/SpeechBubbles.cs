// Stand-in for VikingCrew's Speech Bubble asset (VikingCrew.Tools.UI): the manager creates a bubble
// object that follows a transform, holds its text for the given time, then finishes. Nothing is drawn.
using System;
using UnityEngine;

namespace VikingCrew.Tools.UI
{
    public class SpeechBubbleManager : MonoBehaviour
    {
        public enum SpeechbubbleType
        {
            sb_plus
        }

        public static SpeechBubbleManager Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = this;
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>Shows <paramref name="text"/> over <paramref name="objectToFollow"/> for <paramref name="timeToLive"/> seconds.</summary>
        public SpeechBubbleBase AddSpeechBubble(Transform objectToFollow, string text, SpeechbubbleType type, float timeToLive)
        {
            var bubbleObject = new GameObject("SpeechBubble");
            bubbleObject.transform.SetParent(transform, false);
            var bubble = bubbleObject.AddComponent<SpeechBubbleBase>();
            bubble.Setup(objectToFollow, text, timeToLive);
            return bubble;
        }
    }

    public class SpeechBubbleBase : MonoBehaviour
    {
        public delegate void SpeechBubbleFinished(SpeechBubbleBase sender, Transform followedObject);

        /// <summary>Raised once when the bubble's time runs out or it is cleared.</summary>
        public event SpeechBubbleFinished SpeechBubbleFinishedEvent;

        public Transform ObjectToFollow { get; private set; }
        public string Text { get; private set; }

        private float _endTime;
        private bool _finished;

        internal void Setup(Transform objectToFollow, string text, float timeToLive)
        {
            ObjectToFollow = objectToFollow;
            Text = text;
            _endTime = Time.time + timeToLive;
            Follow();
        }

        protected virtual void Update()
        {
            if (_finished) return;
            if (ObjectToFollow == null || Time.time >= _endTime)
            {
                Clear();
                return;
            }
            Follow();
        }

        private void Follow()
        {
            if (ObjectToFollow != null) transform.position = ObjectToFollow.position;
        }

        /// <summary>Ends the bubble at once: clears its text, raises the finished event and removes it.</summary>
        public void Clear()
        {
            if (_finished) return;
            _finished = true;
            Text = string.Empty;
            SpeechBubbleFinishedEvent?.Invoke(this, ObjectToFollow);
            Destroy(gameObject);
        }
    }
}
