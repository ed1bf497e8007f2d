/*
 * Builds a random code of the requested length from the 36 characters in Constants.CODE_CHARS,
 * using Unity's random generator; a size of zero returns an empty string.
 */
using System;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Books 
{
    public class Utilities : Singleton<Utilities>
    {
        public string GenerateCode(int size = 6) 
        {
            var chars = new char[size];
            for (var i = 0; i < size; i++) 
            {
                chars[i] = Constants.CODE_CHARS[UnityEngine.Random.Range(0, Constants.CODE_CHARS.Length)];
            }
            return new string(chars);
        }
    }
}
