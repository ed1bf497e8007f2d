using System;
using System.IO;
using Unity.SharpZipLib.Zip;
using UnityEngine;

namespace ValdeDor.Common.Assets.Loaders.FileTypes
{
    public static class StreamExtensions
    {
        /// <summary>
        /// Converts a <see cref="Stream"/> into a <see cref="byte"/>[] without disposing
        /// the <see cref="Stream"/> or requiring <see cref="Stream.CanSeek"/>.
        /// </summary>
        /// <param name="stream">The <see cref="Stream"/> to be converted.</param>
        /// <returns>Returns the converted <see cref="Stream"/>.</returns>
        /// <exception cref="ArgumentNullException">
        /// Thrown when <paramref name="stream"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="OutOfMemoryException">
        /// Thrown when the <paramref name="stream"/> cannot be converted due memory issues.
        /// </exception>
        /// <exception cref="ObjectDisposedException">
        /// Thrown when the <paramref name="stream"/> is disposed and cannot be read.
        /// </exception>
        public static byte[] ToByteArray(this Stream stream)
        {
            // Validate parameters.
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            // Checked before the MemoryStream shortcut, so an unreadable MemoryStream also throws
            // here.
            if (!stream.CanRead) throw new InvalidOperationException("Stream must be readable.");

            // Shortcut for MemoryStream.
            if (stream is MemoryStream memoryStream) return memoryStream.ToArray();

            // The seekable path reads from position 0, so it returns the whole stream no matter
            // where the caller had left it.
            if (stream.CanSeek)
            {
                // Keep the original position.
                var originalPosition = stream.Position;

                try
                {
                    // Read the data directly into a byte array.
                    stream.Position = 0;

                    // ReSharper disable once BadRelationalOperands
                    if (stream.Length > int.MaxValue)
                        throw new OutOfMemoryException(
                            "Stream is too large to fit into a single byte array.");

                    // The cast is safe because lengths above int.MaxValue were rejected just
                    // above.
                    var count = (int)stream.Length;
                    if (count == 0) return Array.Empty<byte>();

                    // Handle when the stream is empty or incorrectly reports Length.
                    var array = new byte[count];
                    var read = 0;
                    // Read may return fewer bytes than asked, so it loops until count bytes arrive
                    // or a zero read signals the end.
                    while (read < count)
                    {
                        var bytesRead = stream.Read(array, read, count - read);
                        if (bytesRead == 0) break;
                        read += bytesRead;
                    }

                    // If count correct, return the whole array.
                    if (read == count) return array;

                    // Handle when the stream lies about its length without throwing.
                    if (read == 0) return Array.Empty<byte>();

                    // Handle when the length was incorrectly reported and too long.
                    var trimmed = new byte[read];
                    // For example, a reported Length of 100 with only 60 readable bytes gives a
                    // 60-byte array.
                    Buffer.BlockCopy(array, 0, trimmed, 0, read);
                    return trimmed;
                }
                finally
                {
                    // Restore the original position.
                    stream.Position = originalPosition;
                }
            }

            // It won't seek, so read it as a stream, then convert to an array.
            using var ms = new MemoryStream();
            // Unlike the seekable path, this reads from the current position to the end, and the
            // position is not restored.
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
