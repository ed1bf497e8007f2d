/*
 * Decodes a local audio file into interleaved float PCM by loading it as a Unity AudioClip through
 * a file URI and copying the clip's samples. A missing path or file, a failed request, a null
 * clip, or a clip with no channels or sample rate each yield null rather than an exception.
 * Cancellation, by contrast, throws. SendRequestAsync wraps the Unity async operation in a Task
 * for DecodeToPcmFloatAsync to await, and the clip is destroyed once its data is copied.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Data;
using ValdeDor.Common.Utilities;
using UnityEngine;
using UnityEngine.Networking;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Normalizers
{
    /// <summary>
    /// Fallback IAudioDecoder that loads the file via Unity's UnityWebRequestMultimedia
    /// AudioClip path and calls AudioClip.GetData() to extract the decoded float samples.
    /// </summary>
    public sealed class UnityAudioDecoder : IAudioDecoder
    {
        public async Task<AudioPcmData> DecodeToPcmFloatAsync(
            string sourcePath,
            CancellationToken ct)
        {
            // Null or empty paths return null, in line with the null-on-failure contract of
            // IAudioDecoder.
            if (string.IsNullOrEmpty(sourcePath))
            {
                return null;
            }

            if (!System.IO.File.Exists(sourcePath))
            {
                return null;
            }

            ct.ThrowIfCancellationRequested();

            // Use UnityWebRequest with DownloadHandlerAudioClip to create a Unity AudioClip
            // from the local file.
            var webUrl = new System.Uri(sourcePath).AbsoluteUri;
            // The using declaration disposes the request when the method returns, after the clip
            // has been taken from it.
            using var req = UnityWebRequestMultimedia.GetAudioClip(webUrl, AudioType.UNKNOWN);

            // If the token fires before the request finishes, this await throws and the request is
            // disposed on the way out.
            await SendRequestAsync(req.SendWebRequest(), ct);

            // Any result other than Success returns null, whatever kind of error the request
            // reports.
            if (req.result != UnityWebRequest.Result.Success)
            {
                return null;
            }

            var clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip == null)
            {
                return null;
            }

            try
            {
                var channels = clip.channels;
                var sampleRateHz = clip.frequency;
                // A clip that reports zero channels or a zero rate is rejected before the sample
                // buffer is sized from it.
                if (channels <= 0 || sampleRateHz <= 0)
                {
                    return null;
                }

                // samples reports the number of frames per channel, so the interleaved
                // buffer holds channels * frames floats.
                var samplesInterleaved = new float[clip.samples * channels];

                // GetData fills the buffer with the clip's interleaved float samples from offset 0.
                clip.GetData(samplesInterleaved, 0);

                // For example, a 2-channel clip with 44100 frames fills an 88200-float buffer,
                // recorded here as 2 channels at clip.frequency.
                return new AudioPcmData(
                    samplesInterleaved: samplesInterleaved,
                    channels: channels,
                    sampleRateHz: sampleRateHz);
            }
            finally
            {
                // The clip is destroyed even if GetData throws; by then the samples already live
                // in the managed array.
                UnityEngine.Object.Destroy(clip);
            }
        }

        internal static Task SendRequestAsync(
            UnityWebRequestAsyncOperation operation,
            CancellationToken token)
        {
            // A null or already finished operation returns a completed task without subscribing to
            // completed.
            if (operation == null)
            {
                return Task.CompletedTask;
            }

            if (operation.isDone)
            {
                return Task.CompletedTask;
            }

            var tcs = new TaskCompletionSource<bool>();

            operation.completed += OnCompleted;

            // With a token that cannot be cancelled, the task can finish only through completed.
            if (token.CanBeCanceled)
            {
                token.Register(OnCancelled);
            }

            return tcs.Task;

            void OnCompleted(AsyncOperation _)
            {
                // Each handler unsubscribes, and TrySet lets whichever of completion or
                // cancellation arrives second have no effect.
                operation.completed -= OnCompleted;
                tcs.TrySetResult(true);
            }

            void OnCancelled()
            {
                operation.completed -= OnCompleted;
                tcs.TrySetCanceled(token);
            }
        }
    }
}
