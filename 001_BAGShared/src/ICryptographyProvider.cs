/*
 * Contract for random Base64 strings, symmetric encryption with a caller-kept initialization
 * vector, and salted password hashing, used through Cryptography.Provider.
 */
namespace BAG.Shared
{
	public interface ICryptographyProvider
	{
		string GenerateString(int size);
		string Encrypt(string value, string key, out string initVector);
		byte[] Encrypt(byte[] data, byte[] key, out byte[] initVector);
		string Decrypt(string value, string key, string initVector);
		byte[] Decrypt(byte[] data, byte[] key, byte[] initVector);
		bool TryDecrypt(string value, string key, string initVector, out string result);
		string Hash(string password, string salt);
		string Hash(string password, out string salt);
	}
}
