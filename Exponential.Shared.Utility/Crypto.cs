/*
 * Applies a reversible XOR cipher to strings. Both public wrappers call one routine, which picks
 * its direction by whether the cipher argument is blank, and each wrapper returns an empty string
 * if that routine throws. Each character is XORed with the cycling key character, a carry taken
 * from the previous ciphertext character, and a position term, so decryption rebuilds the same
 * chain.
 */
using System;

namespace Exponential.Shared.Utility {
    internal class Crypto {
        private const string CRYPTO_KEY = "<crypto-key>";

        public Crypto() {
        }

        public static string StringDecrypt(string encryptedValue) {
            string plainTextValue = "";
            try {
                // A non-blank encryptedValue makes the routine decrypt into plainTextValue.
                Encrypt(ref encryptedValue, ref plainTextValue, CRYPTO_KEY);
            } catch {
                plainTextValue = "";
            }
            return plainTextValue;
        }

        public static string StringEncrypt(string plainTextValue) {
            string encryptedValue = "";
            try {
                // encryptedValue is empty here, so the routine encrypts.
                Encrypt(ref encryptedValue, ref plainTextValue, CRYPTO_KEY);
            } catch {
                encryptedValue = "";
            }
            return encryptedValue;
        }

        private static void Encrypt(ref string cipherText, ref string plainText, string keyValue) {
            bool Decrypting = false;
            string InputString = "";
            if (!String.IsNullOrWhiteSpace(cipherText)) {
                Decrypting = true;
                InputString = cipherText;
            } else {
                InputString = plainText;
            }

            char Carry = 'J';

            int KeyIndex = 1;
            int KeyLength = keyValue.Length;

            char[] theKey = keyValue.ToCharArray();
            char[] InputChars = InputString.ToCharArray();
            string OutputText = "";

            for (int Index = 1; Index <= InputString.Length; Index++) {
                char theChar = InputChars[Index - 1];
                // Convert.ToInt32 rounds halves to even, so the position term is 0 at Index 3
                // (0.5), 1 at Index 6 and 2 at Index 9 (1.5).
                char Output = (char)(theChar ^ theKey[KeyIndex - 1] ^ Carry ^ (Convert.ToInt32(Index / 6d) % 255));
                OutputText += Output;
                if (Decrypting) {
                    // In both directions the carry is the ciphertext character, which keeps the
                    // two chains aligned.
                    Carry = theChar;
                } else {
                    Carry = Output;
                }

                KeyIndex++;
                if (KeyIndex > KeyLength) {
                    //wrap around to beginning of key
                    KeyIndex = 1;
                }
            }

            if (Decrypting) {
                plainText = OutputText;
            } else {
                cipherText = OutputText;
            }
        }
    }
}
