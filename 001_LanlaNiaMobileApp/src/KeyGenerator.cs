/*
 * Keeps one Ed25519 signing key per install in the platform's secure storage, as Base64 text. Init
 * must finish before signing: it loads the saved key, or, when none is stored or forceNew is set,
 * draws a random 32-byte seed, derives the key and saves it. Until Init has run, GetPublicKey
 * returns null.
 */
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Rebex.Security.Cryptography;
using Xamarin.Essentials;

namespace LanlaNia.MobileApp
{
	public class KeyGenerator
	{
		private Ed25519 curve;

		private const string privateKeyName = "SignaturePrivateKey";

		public KeyGenerator()
		{
		}

		public async System.Threading.Tasks.Task Init(bool forceNew = false)
		{
			// Each call creates a new curve object, so a second Init replaces the key in use.
			curve = new Ed25519();

			if (!forceNew)
			{
				// try to load existing private key first

				var key = await LoadPrivateKey();

				if (key != null)
				{
					curve.FromPrivateKey(key);
					return;
				}
			}
			else
				DeletePrivateKey();

			// if_not_exist generate new key

			var seed = new byte[32];

			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(seed);

			curve.FromSeed(seed);

			// save
			await SavePrivateKey(curve.GetPrivateKey());
		}

		public byte[] GetPublicKey() => curve?.GetPublicKey();
		
		/// <summary>
		/// Throws NullReferenceException when Init has not run, because curve is still null.
		/// </summary>
		public byte[] SignMessage(byte[] message) => curve.SignMessage(message);

		private static async Task<byte[]> LoadPrivateKey()
		{
			var str = await SecureStorage.GetAsync(privateKeyName);
			return str == null ? null : Convert.FromBase64String(str);
		}

		private static System.Threading.Tasks.Task SavePrivateKey(byte[] privateKeyData)
		{
			var str = Convert.ToBase64String(privateKeyData);
			return SecureStorage.SetAsync(privateKeyName, str);
		}

		public static void DeletePrivateKey() => SecureStorage.Remove(privateKeyName);
	}
}
