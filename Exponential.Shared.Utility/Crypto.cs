using System;

namespace Exponential.Shared.Utility {
    internal class Crypto {
        private const string CRYPTO_KEY = "<crypto-key>";

        public Crypto() {
        }

        public static string StringDecrypt(string encryptedValue) {
            string plainTextValue = "";
            try {
                Encrypt(ref encryptedValue, ref plainTextValue, CRYPTO_KEY);
            } catch {
                plainTextValue = "";
            }
            return plainTextValue;
        }

        public static string StringEncrypt(string plainTextValue) {
            string encryptedValue = "";
            try {
                Encrypt(ref encryptedValue, ref plainTextValue, CRYPTO_KEY);
            } catch {
                encryptedValue = "";
            }
            return encryptedValue;
        }

        private static void Encrypt(ref string plainText, ref string cipherText, string keyValue) {
            bool Encrypting = false;
            string InputString = "";
            if (!String.IsNullOrWhiteSpace(plainText)) {
                Encrypting = true;
                InputString = plainText;
            } else {
                InputString = cipherText;
            }

            char Carry = (char)Convert.ToInt32((byte)'J');

            int KeyIndex = 1;
            int KeyLength = keyValue.Length;

            char[] theKey = keyValue.ToCharArray();
            char[] InputChars = InputString.ToCharArray();
            string OutputText = "";

            for (int Index = 1; Index <= InputString.Length; Index++) {
                char theChar = (char)InputChars[Index - 1];
                char Output = (char)(theChar ^ theKey[KeyIndex - 1] ^ Carry ^ (Convert.ToInt32(Index / 6d) % 255));
                OutputText += Output;
                if (Encrypting) {
                    Carry = (char)theChar;
                } else {
                    Carry = (char)Output;
                }

                KeyIndex++;
                if (KeyIndex > KeyLength) {
                    //wrap around to beginning of key
                    KeyIndex = 1;
                }
            }

            if (Encrypting) {
                cipherText = OutputText;
            } else {
                plainText = OutputText;
            }
        }
    }
}
