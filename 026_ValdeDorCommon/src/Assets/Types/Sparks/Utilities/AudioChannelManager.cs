/*
 * Tracks which sparks are in which named audio channel with one static dictionary from channel
 * name to a set of sparks. Enum overloads pass the channel's name to the string overloads, so an
 * enum channel and a string with the same name share one entry. A channel is created on its first
 * add and removed when its last spark leaves. StopAudioChannel full-stops every EffectAudio on
 * each spark in a channel except the ignored ones, and leaves the sparks in the set.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects;

namespace ValdeDor.Common.Assets.Types.Sparks.Utilities
{
	public class AudioChannelManager
	{
		public enum AudioChannels
		{
			Dialog1 = 0,
			Dialog2,
			Dialog3,

			Music1,
			Music2,
			Music3,

			SoundFX1,
			SoundFX2,
			SoundFX3,
		}

		/// <summary>
		/// Static, so every caller reads and changes the same channel map.
		/// </summary>
		internal static Dictionary<string, HashSet<Spark>> ActiveAudioChannels = new();

		public static void AddToChannel(Spark audio, AudioChannels channel)
		{
			AddToChannel(audio, channel.ToString());
		}
		public static void AddToChannel(Spark audio, string channelName)
		{
			var channel = ActiveAudioChannels;
			if (channel.TryGetValue(channelName, out var audioInChannel))
			{
				// Being a HashSet, adding the same spark twice keeps one entry.
				audioInChannel.Add(audio);
			}
			else
			{
				channel[channelName] = new() { audio };
			}

		}

		public static void RemoveFromChannel(Spark audio, AudioChannels channel)
		{
			RemoveFromChannel(audio, channel.ToString());
		}
		public static void RemoveFromChannel(Spark audio, string channelName)
		{
			if (ActiveAudioChannels.TryGetValue(channelName, out var channel))
			{
				channel.Remove(audio);
				// Dropping empty channels keeps only channels with sparks as keys; asking for a
				// dropped one later gives an empty list.
				if (channel.Count == 0)
				{
					ActiveAudioChannels.Remove(channelName);
				}
			}
		}

		public static void SwapChannel(Spark audio, AudioChannels oldChannel, AudioChannels newChannel)
		{
			SwapChannel(audio, oldChannel.ToString(), newChannel.ToString());
		}

		public static void SwapChannel(Spark audio, string oldChannel, string newChannel)
		{
			// An empty name means no channel, so swapping from "" to "Music1" only adds, and from
			// "Music1" to "" only removes.
			if (oldChannel != string.Empty)
			{
				RemoveFromChannel(audio, oldChannel);
			}

			if(newChannel != string.Empty)
			{
				AddToChannel(audio, newChannel);
			}
		}

		public static IEnumerable<Spark> GetAudioInChannel(AudioChannels channelName)
		{
			return GetAudioInChannel(channelName.ToString());
		}

		public static IEnumerable<Spark> GetAudioInChannel(string channelName)
		{
			if (ActiveAudioChannels.TryGetValue(channelName, out var channel))
			{
				// Returns the stored set itself, so later adds and removes show through it.
				return channel;
			}

			return new List<Spark>();
		}

		public static void StopAudioChannel(AudioChannels channelName, params Spark[] ignoredSparks)
		{
			// An explicit null for the params array becomes an empty array, so nothing is ignored.
			ignoredSparks ??= Array.Empty<Spark>();
			StopAudioChannel(channelName.ToString(), ignoredSparks);
		}

		public static void StopAudioChannel(string channelName, params Spark[] ignoredSparks)
		{
			if (ActiveAudioChannels.TryGetValue(channelName, out var channel))
			{
				foreach (var spark in channel)
				{
					if (ignoredSparks.Contains(spark))
					{
						continue;
					}
					// Each EffectAudio on the spark is stopped, not just the first.
					foreach (var effectAudio in spark.EffectInstances.OfType<EffectAudio>())
					{
						effectAudio.FullStop();
					}

				}
			}
		}
	}

}
