/*
 * Wraps a Bouncy Castle Ed25519 private key to sign UTF-8 text and to verify signatures. The
 * 32-byte seed is what gets persisted. StoreInto writes the Base64 public key and the protected
 * seed into AgentState. LoadFrom reverses this and checks the recomputed public key against the
 * stored one.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace LordeMex.Agent.Core;

/// <summary>Ajan kimliği için Ed25519 anahtar çifti; özel anahtar state.json'da korunarak saklanır.</summary>
public sealed class KeyPair
{
    private readonly Ed25519PrivateKeyParameters _priv;

    public byte[] PublicKey { get; }
    public string PublicKeyBase64 => Convert.ToBase64String(PublicKey);
    /// <summary>
    /// GetEncoded yields the raw 32-byte seed, from which FromSeed rebuilds the identical pair.
    /// </summary>
    public byte[] Seed => _priv.GetEncoded();

    private KeyPair(Ed25519PrivateKeyParameters priv)
    {
        _priv = priv;
        PublicKey = priv.GeneratePublicKey().GetEncoded();
    }

    public static KeyPair Generate() => new(new Ed25519PrivateKeyParameters(new SecureRandom()));

    public static KeyPair FromSeed(byte[] seed32) => new(new Ed25519PrivateKeyParameters(seed32, 0));

    public string SignBase64(string message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _priv);
        var bytes = Encoding.UTF8.GetBytes(message);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature)
    {
        // Ed25519 public keys are 32 bytes and signatures 64 bytes. Any other length returns false
        // before reaching the verifier.
        if (publicKey.Length != 32 || signature.Length != 64) return false;
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(signature);
    }

    public void StoreInto(AgentState s)
    {
        s.PublicKey = PublicKeyBase64;
        s.PrivateKeyProtected = SecretProtector.Protect(Seed);
    }

    public static KeyPair LoadFrom(AgentState s)
    {
        var pair = FromSeed(SecretProtector.Unprotect(s.PrivateKeyProtected));
        // A mismatch means the protected seed and the stored public key no longer belong together.
        // Loading therefore throws instead of signing with a key other than the advertised one.
        if (pair.PublicKeyBase64 != s.PublicKey)
            throw new InvalidDataException("state.json: açık anahtar özel anahtarla eşleşmiyor");
        return pair;
    }
}
