/*
 * Reads a .wav file and decodes it into interleaved float samples with a channel count and sample
 * rate. The public method checks the path, existence and extension, reads all bytes, and hands
 * them to a local parser. The parser walks the RIFF chunks, recording format fields from "fmt "
 * and the location of "data". Only 16-bit integer PCM and 32-bit float are converted. Any other
 * layout, a malformed chunk or a failed check yields a null result rather than an exception, which
 * lets a composite decoder try another one. The work runs synchronously, and the result is wrapped
 * in a completed task.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Abstractions;
using ValdeDor.Common.Assets.CAS.SparkCreationUtility.Data;

namespace ValdeDor.Common.Assets.CAS.SparkCreationUtility.Normalizers
{
    public sealed class AudioDecoderWav : IAudioDecoder
    {
        public Task<AudioPcmData> DecodeToPcmFloatAsync(string sourcePath, CancellationToken ct)
        {
            // Returns null for anything it cannot decode. If "fmt " or "data" chunks repeat, the
            // last one seen wins.
            static AudioPcmData TryParseWav(byte[] data)
            {
                if (!Match4(data, 0, 'R', 'I', 'F', 'F')) return null;
                if (!Match4(data, 8, 'W', 'A', 'V', 'E')) return null;

                // Skips the 12-byte RIFF header: "RIFF", a 4-byte size, then "WAVE".
                int offset = 12;

                ushort audioFormat = 0;
                ushort numChannels = 0;
                int sampleRate = 0;
                ushort bitsPerSample = 0;

                int dataOffset = -1;
                int dataSize = -1;

                // Each chunk header is a 4-byte ID plus a 4-byte little-endian size. The loop
                // stops when fewer than 8 bytes remain.
                while (offset + 8 <= data.Length)
                {
                    byte c0 = data[offset + 0];
                    byte c1 = data[offset + 1];
                    byte c2 = data[offset + 2];
                    byte c3 = data[offset + 3];

                    int chunkSize = ReadInt32LE(data, offset + 4);
                    int chunkDataOffset = offset + 8;

                    // Rejects a size that reads as negative or that runs past the buffer, so every
                    // later read of this chunk stays in bounds.
                    if (chunkSize < 0 || chunkSize > data.Length - chunkDataOffset)
                        return null;

                    if (c0 == 'f' && c1 == 'm' && c2 == 't' && c3 == ' ')
                    {
                        // The fields sit at fixed offsets: format at 0, channels at 2, rate at 4
                        // and bits per sample at 14. The bytes in between are not read.
                        if (chunkSize < 16) return null;

                        audioFormat = ReadUInt16LE(data, chunkDataOffset + 0);
                        numChannels = ReadUInt16LE(data, chunkDataOffset + 2);
                        sampleRate = ReadInt32LE(data, chunkDataOffset + 4);
                        bitsPerSample = ReadUInt16LE(data, chunkDataOffset + 14);
                    }
                    else if (c0 == 'd' && c1 == 'a' && c2 == 't' && c3 == 'a')
                    {
                        dataOffset = chunkDataOffset;
                        dataSize = chunkSize;
                    }

                    // For example, a 3-byte chunk at offset 12 moves the offset to 12 + 8 + 3 =
                    // 23, and the padding step bumps it to 24.
                    offset = chunkDataOffset + chunkSize;

                    // chunks are padded to even sizes
                    if ((offset & 1) == 1) offset += 1;
                }

                // Requires both a data chunk and a usable format. A file with no fmt chunk still
                // has zero channels and fails here.
                if (dataOffset < 0 || dataSize <= 0) return null;
                if (numChannels <= 0 || sampleRate <= 0) return null;

                int totalSamples = 0;

                // PCM16
                if (audioFormat == 1 && bitsPerSample == 16)
                {
                    // The count spans all channels: 8 bytes of stereo data give 4 samples, which
                    // is 2 frames. A trailing odd byte is dropped by the integer division.
                    totalSamples = dataSize / 2;
                    var samples = new float[totalSamples];
                    int p = dataOffset;

                    for (int i = 0; i < totalSamples; i++)
                    {
                        short s = ReadInt16LE(data, p);
                        // Dividing by 32768 maps -32768 to -1.0 and 32767 to just under 1.0.
                        samples[i] = s / 32768f;
                        p += 2;
                    }

                    return new AudioPcmData(samples, numChannels, sampleRate);
                }

                // float32 (IEEE float)
                if (audioFormat == 3 && bitsPerSample == 32)
                {
                    totalSamples = dataSize / 4;
                    var samples = new float[totalSamples];
                    int p = dataOffset;

                    for (int i = 0; i < totalSamples; i++)
                    {
                        samples[i] = ReadSingleLE(data, p);
                        p += 4;
                    }

                    return new AudioPcmData(samples, numChannels, sampleRate);
                }

                return null;
            }

            static bool Match4(byte[] d, int o, char c0, char c1, char c2, char c3)
            {
                // Bounds check, so a short buffer yields false instead of an index exception.
                if (o + 3 >= d.Length) return false;
                return d[o + 0] == (byte)c0 && d[o + 1] == (byte)c1 && d[o + 2] == (byte)c2 && d[o + 3] == (byte)c3;
            }

            static ushort ReadUInt16LE(byte[] d, int o)
            {
                return (ushort)(d[o] | (d[o + 1] << 8));
            }

            static short ReadInt16LE(byte[] d, int o)
            {
                // The cast to short turns the high bit into the sign, e.g. bytes 0xFF 0xFF become
                // -1.
                return (short)(d[o] | (d[o + 1] << 8));
            }

            static int ReadInt32LE(byte[] d, int o)
            {
                return d[o] | (d[o + 1] << 8) | (d[o + 2] << 16) | (d[o + 3] << 24);
            }

            static float ReadSingleLE(byte[] d, int o)
            {
                // Copies the four bytes into a new array and lets BitConverter reinterpret them as
                // a float.
                return BitConverter.ToSingle(new[] { d[o], d[o + 1], d[o + 2], d[o + 3] }, 0);
            }


            if (string.IsNullOrEmpty(sourcePath)) return Task.FromResult<AudioPcmData>(null);
            if (!File.Exists(sourcePath)) return Task.FromResult<AudioPcmData>(null);

            string ext = Path.GetExtension(sourcePath);
            // Other extensions return null, so a fallback decoder can take them.
            if (!ext.Equals(".wav", StringComparison.OrdinalIgnoreCase)) return Task.FromResult<AudioPcmData>(null);

            ct.ThrowIfCancellationRequested();
            byte[] bytes = File.ReadAllBytes(sourcePath);
            // 44 bytes is a minimal header: 12 for RIFF, 8 + 16 for the fmt chunk and 8 for the
            // data chunk header. A smaller file cannot hold one.
            if (bytes == null || bytes.Length < 44) return Task.FromResult<AudioPcmData>(null);

            var pcm = TryParseWav(bytes);
            return Task.FromResult(pcm);
        }
    }
}
