// Stand-in for the Unity Ogg Vorbis plugin (OggVorbis.VorbisPlugin, a native encoder). No Ogg Vorbis
// encoder is served here, so encoding is refused: GetOggVorbis logs why and returns null.
using UnityEngine;

namespace OggVorbis
{
    public static class VorbisPlugin
    {
        public static byte[] GetOggVorbis(AudioClip audioClip, float quality, int samplesToRead = 1024)
        {
            Debug.LogError($"[VorbisPlugin] Cannot encode '{(audioClip == null ? "null" : audioClip.name)}' to Ogg Vorbis: no Ogg Vorbis encoder is available.");
            return null;
        }
    }
}
