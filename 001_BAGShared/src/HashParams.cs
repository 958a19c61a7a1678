/*
 * Mutable password-hashing settings that default to 20-byte hashes, 32-byte salts and 10,000
 * iterations. Any caller can change the shared Default instance.
 */
namespace BAG.Shared
{
	public class HashParams
	{
		private const int DefaultHashSize = 20;
		private const int DefaultSaltSize = 32;
		private const int DefaultIterations = 10000;

		public static readonly HashParams Default = new HashParams();

		public HashParams()
		{
			HashSize = DefaultHashSize;
			SaltSize = DefaultSaltSize;
			Iterations = DefaultIterations;
		}

		public int HashSize { get; set; }
		public int SaltSize { get; set; }
		public int Iterations { get; set; }
	}
}
