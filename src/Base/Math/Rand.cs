/*
 * Builds strings of the requested length from a 62-character alphabet of letters and digits,
 * drawing each character from the shared Random.
 */
using System;

namespace Velletra.Base.Math
{
    public static class Rand
    {
        private const string CHARACTERS = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// Letters and digits, chosen at random.
        /// </summary>
        public static string RandomString(int length)
        {
            // A length of 0 gives an empty string, and a negative length throws when the array is
            // made.
            var chars = new char[length];
            for (int i = 0; i < length; i++)
                chars[i] = CHARACTERS[Random.Shared.Next(CHARACTERS.Length)];
            return new string(chars);
        }
    }
}
