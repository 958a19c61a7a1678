/*
 * Runs the BAG.Shared helpers once each and prints the results. It does a symmetric encrypt and
 * decrypt round trip with a generated key and the iv that Encrypt returns, then a TryDecrypt under
 * a second generated key, then a salted hash checked with SlowEquals, and finally a token made and
 * checked by Token. The text and the password come from the first two arguments, with fixed
 * defaults.
 */
using System;
using BAG.Shared;

namespace Examples
{
    // mono Examples.exe BagShared [text] [password]
    public static class BagShared
    {
        public static void Run(string[] args)
        {
            string text = args.Length > 0 ? args[0] : "Hello BAG";
            string password = args.Length > 1 ? args[1] : "secret";

            string key = Cryptography.GenerateString(32);
            // Encrypt hands the iv back through its out parameter, and Decrypt needs that same iv
            // together with the key, so both are printed and then reused.
            string cipher = Cryptography.Encrypt(text, key, out string iv);
            Console.WriteLine("key        " + key);
            Console.WriteLine("iv         " + iv);
            Console.WriteLine("encrypted  " + cipher);
            Console.WriteLine("decrypted  " + Cryptography.Decrypt(cipher, key, iv));
            // Only TryDecrypt's bool is printed; its out value is discarded.
            Console.WriteLine("wrong key  TryDecrypt=" + Cryptography.TryDecrypt(cipher, Cryptography.GenerateString(32), iv, out _));

            string hash = Cryptography.Hash(password, out string salt);
            Console.WriteLine("hash       " + hash + " (salt " + salt + ")");
            // Hash(password, salt) reuses the salt from the first call, so the first comparison
            // repeats the same inputs and the second changes only the password, by one appended
            // character.
            Console.WriteLine("check      same password: " + Cryptography.SlowEquals(hash, Cryptography.Hash(password, salt))
                + ", other password: " + Cryptography.SlowEquals(hash, Cryptography.Hash(password + "x", salt)));

            try
            {
                string token = Token.Generate();
                Console.WriteLine("token      " + token + " valid=" + Token.IsValid(token));
            }
            catch (Exception ex)
            {
                // Token.cs holds placeholders for its hidden key, so no token can be made here.
                Console.WriteLine("token      Generate failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            // This check runs outside the try and works on a fixed literal, so it is printed even
            // when Generate has thrown.
            Console.WriteLine("token      IsValid(\"0000000000000000000000abcdef\")=" + Token.IsValid("0000000000000000000000abcdef"));
        }
    }
}
