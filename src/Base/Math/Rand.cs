using System;

namespace Velletra.Base.Math
{
    public static class Rand
    {
        private const string Characters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// Letters and digits, chosen at random.
        /// </summary>
        public static string RandomString(int length)
        {
            var chars = new char[length];
            for (int i = 0; i < length; i++)
                chars[i] = Characters[Random.Shared.Next(Characters.Length)];
            return new string(chars);
        }
    }
}
