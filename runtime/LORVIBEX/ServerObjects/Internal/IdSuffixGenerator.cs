/*
 * Produces identifier suffixes in one of two ways: from a shared counter written in base 52 over
 * IdSuffix.ALPHABET, or from 32 random bytes encoded as Base64 and passed through IdSuffix.Clean.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace LORVIBEX.ServerObjects.Internal
{
    public class DeterministicSuffixGenerator
    {
        private static readonly char[] Alphabet = IdSuffix.ALPHABET.ToCharArray();
        private static long uniqueNumber = 0;
        
        public static IdSuffix GetSuffix()
        {
            // Interlocked keeps concurrent callers from getting the same value, and the first call
            // yields 1, so 0 is never encoded.
            long number = Interlocked.Increment(ref uniqueNumber);

            var digits = new StringBuilder();
            do
            {
                // Prepending each remainder puts the most significant digit first; for example, 53
                // gives Alphabet[1] followed by Alphabet[1].
                digits.Insert(0, Alphabet[number % 52]);
                number /= 52;
            }
            while (number > 0);
            
            return digits.ToString();
        }
    }

    public class SecureSuffixGenerator
    {
        private static RNGCryptoServiceProvider csp = new RNGCryptoServiceProvider();

        private const int maskGenerated = 256;
        private const int byteNumber = 32;

        public static IdSuffix GetSuffix()
        {
            byte[] bytes = new byte[byteNumber];
            csp.GetBytes(bytes);
            // 32 bytes encode to a 44-character Base64 string before it is cleaned.
            string randomString = Convert.ToBase64String(bytes);
            
            return IdSuffix.Clean(randomString);
        }
    }
}
