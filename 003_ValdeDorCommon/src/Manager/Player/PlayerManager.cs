/*
 * Declares an empty MonoBehaviour with no fields or behaviour of its own.
 */
using UnityEngine;

namespace ValdeDor.Common.Manager.Player
{
	public class PlayerManager : MonoBehaviour
	{
	}
}
