/*
 * Covers RSA keys, Windows data protection and the program's own stored key pair. RsaPublicKey
 * encrypts data of any length by making a fresh AES key, encrypting that key with RSA-OAEP and
 * writing it ahead of the IV and ciphertext. RsaPrivateKey reads that layout back and signs with
 * SHA-256. BasePrivateKey loads its pair from a database setting, or makes and stores a new one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace QuabeNix.Data
{
	/// <summary>
	/// An RSA public key in its XML form. Encrypt takes data of any length: a new AES key, encrypted with RSA, leads the AES-encrypted data.
	/// </summary>
	public class RsaPublicKey
	{
		protected readonly RSACryptoServiceProvider Rsa;

		public RsaPublicKey(XElement xml)
			: this(xml.ToString(SaveOptions.DisableFormatting))
		{
		}

		protected RsaPublicKey(string xml)
		{
			// The machine key store, with PersistKeyInCsp false, means the imported key is not
			// kept in the store after this object.
			this.Rsa = new RSACryptoServiceProvider(new CspParameters { Flags = CspProviderFlags.UseMachineKeyStore });
			this.Rsa.PersistKeyInCsp = false;
			this.Rsa.FromXmlString(xml);
		}

		protected RsaPublicKey(RSACryptoServiceProvider rsa)
		{
			this.Rsa = rsa;
		}

		public virtual XElement ToXml() => XElement.Parse(this.Rsa.ToXmlString(false));

		public override string ToString() => this.ToXml().AsString();

		public byte[] EncryptKey(byte[] key) => this.Rsa.Encrypt(key, true);

		public byte[] Encrypt(byte[] data)
		{
			if(data == null)
				return null;
			using(var aes = Aes.Create())
			using(var output = new MemoryStream())
			{
				// The AES key is encrypted with OAEP padding; under a 2048-bit RSA key the result
				// is 256 bytes.
				var key = this.EncryptKey(aes.Key);
				var writer = new BinaryWriter(output);
				// The layout is a 4-byte length, the encrypted key, the IV, then the ciphertext.
				// For example, 100 bytes of data under a 2048-bit key give 4 + 256 + 16 + 112
				// (padded) = 388 bytes.
				writer.Write(key.Length);
				writer.Write(key);
				writer.Write(aes.IV);
				using(var encryptor = aes.CreateEncryptor())
					writer.Write(encryptor.TransformFinalBlock(data, 0, data.Length));
				return output.ToArray();
			}
		}

		/// <summary>
		/// Checks a signature over the SHA-256 hash of data, which is what RsaPrivateKey.Sign
		/// produces.
		/// </summary>
		public bool VerifySignature(byte[] data, byte[] signature) => this.Rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
	}

	public sealed class RsaPrivateKey : RsaPublicKey
	{
		/// <summary>
		/// A new 2048-bit key.
		/// </summary>
		public RsaPrivateKey()
			: base(new RSACryptoServiceProvider(2048, new CspParameters { Flags = CspProviderFlags.UseMachineKeyStore }) { PersistKeyInCsp = false })
		{
		}

		public RsaPrivateKey(XElement xml)
			: base(xml.ToString(SaveOptions.DisableFormatting))
		{
		}

		/// <summary>
		/// base.ToXml is called directly, so it gives the public-only form and the new key has no
		/// private part.
		/// </summary>
		public RsaPublicKey PublicKey => new RsaPublicKey(base.ToXml());

		/// <summary>
		/// Includes the private parameters, so ToString on a private key gives them as well.
		/// </summary>
		public override XElement ToXml() => XElement.Parse(this.Rsa.ToXmlString(true));

		public byte[] DecryptKey(byte[] encryptedKey) => this.Rsa.Decrypt(encryptedKey, true);

		public byte[] Decrypt(byte[] data)
		{
			if(data == null)
				return null;
			using(var aes = Aes.Create())
			using(var reader = new BinaryReader(new MemoryStream(data)))
			{
				aes.Key = this.DecryptKey(reader.ReadBytes(reader.ReadInt32()));
				// The IV length follows the AES block size, 128 bits or 16 bytes, matching what
				// Encrypt wrote.
				aes.IV = reader.ReadBytes(aes.BlockSize / 8);
				// Asking for data.Length bytes reads whatever remains, which is the whole
				// ciphertext.
				var encrypted = reader.ReadBytes(data.Length);
				using(var decryptor = aes.CreateDecryptor())
					return decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
			}
		}

		public byte[] Sign(byte[] data) => this.Rsa.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
	}

	/// <summary>
	/// Windows' data protection (DPAPI) for the machine or the user, each call with new random entropy.
	/// </summary>
	public static class Encryption
	{
		public static byte[] ProtectForMachine(byte[] data, out byte[] entropy) => Protect(data, DataProtectionScope.LocalMachine, out entropy);
		public static byte[] ProtectForUser(byte[] data, out byte[] entropy) => Protect(data, DataProtectionScope.CurrentUser, out entropy);
		public static byte[] UnprotectForMachine(byte[] data, byte[] entropy) => ProtectedData.Unprotect(data, entropy, DataProtectionScope.LocalMachine);
		public static byte[] UnprotectForUser(byte[] data, byte[] entropy) => ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);

		static byte[] Protect(byte[] data, DataProtectionScope scope, out byte[] entropy)
		{
			// A fresh 16-byte entropy is made on each call; the caller must keep it, because
			// Unprotect needs the same bytes.
			entropy = new byte[16];
			using(var random = RandomNumberGenerator.Create())
				random.GetBytes(entropy);
			return ProtectedData.Protect(data, entropy, scope);
		}
	}

	/// <summary>
	/// The program's own RSA key: made once, kept in the Settings table in the form that Encrypt gives, read back with Decrypt.
	/// </summary>
	public abstract class BasePrivateKey
	{
		const string SettingName = "AgentPrivateKey";

		protected BasePrivateKey(DatabaseManager database)
		{
			var stored = database.ReadSetting(SettingName);
			if(stored.IsNotEmpty())
			{
				try
				{
					// A failed decrypt or parse is logged and falls through to making a new key,
					// which overwrites the stored setting.
					var xml = this.Decrypt(stored);
					if(xml.IsNotEmpty())
						this.Key = new RsaPrivateKey(xml.AsXElement());
				}
				catch(Exception error)
				{
					Diagnostics.Log.Current.Warning(error);
				}
			}
			if(this.Key == null)
			{
				this.Key = new RsaPrivateKey();
				// Stored at once, so later runs load this same key.
				database.WriteSetting(SettingName, this.Encrypt(this.Key));
			}
		}

		public RsaPrivateKey Key { get; }

		/// <summary>
		/// Plain XML unless a subclass overrides Encrypt and Decrypt as a matching pair.
		/// </summary>
		protected virtual string Encrypt(RsaPrivateKey key) => key.ToXml().AsString();

		protected virtual string Decrypt(string encrypted) => encrypted;
	}
}
