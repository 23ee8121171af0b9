// Stand-in for Rebex.Security.Cryptography.Ed25519 (a paid library, not used here), written over BouncyCastle.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Rebex.Security.Cryptography
{
	public class Ed25519
	{
		private Ed25519PrivateKeyParameters key;

		public void FromSeed(byte[] seed)
		{
			key = new Ed25519PrivateKeyParameters(seed, 0);
		}

		// The private key is the 32-byte seed followed by the 32-byte public key.
		public void FromPrivateKey(byte[] privateKey)
		{
			key = new Ed25519PrivateKeyParameters(privateKey, 0);
		}

		public byte[] GetPrivateKey()
		{
			var result = new byte[64];
			key.Encode(result, 0);
			key.GeneratePublicKey().Encode(result, 32);
			return result;
		}

		public byte[] GetPublicKey() => key.GeneratePublicKey().GetEncoded();

		public byte[] SignMessage(byte[] message)
		{
			var signer = new Ed25519Signer();
			signer.Init(true, key);
			signer.BlockUpdate(message, 0, message.Length);
			return signer.GenerateSignature();
		}
	}
}
