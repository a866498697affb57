// Stands in for the vendor library's QuaneniaSoftware.Security.Cryptography.CryptoHelper.
// Encrypted language definitions stay undecoded: this replacement decodes and encodes nothing.
using System;

namespace QuaneniaSoftware.Security.Cryptography {

	/// <summary>
	/// Encrypts and decrypts language definitions; not available in this build.
	/// </summary>
	public class CryptoHelper {

		public string DecryptString(string text, int key) {
			throw new NotSupportedException("Encrypted language definitions are not supported; load an unencrypted definition.");
		}

		public string EncryptString(string text, int key) {
			throw new NotSupportedException("Encrypting language definitions is not supported; save it unencrypted.");
		}

	}

}
