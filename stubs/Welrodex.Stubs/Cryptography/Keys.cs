// Stand-in for the outside Welrodex.Cryptography library (no registry serves it): key phrases and public-key encryption over NBitcoin and BouncyCastle.
using System;
using System.Security.Cryptography;
using System.Text;
using NBitcoin;
using NBitcoin.DataEncoders;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Welrodex.Cryptography;

// A secp256k1 key pair as hex strings (compressed public key, 32-byte private key).
public class Keys
{
    private const int PubKeySize = 33;
    private const int NonceSize = 12;
    private const int TagBits = 128;

    public string PublicKey { get; set; } = "";

    public string PrivateKey { get; set; } = "";

    // ECIES: base64(ephemeral compressed pubkey | 12-byte nonce | AES-256-GCM ciphertext+tag).
    public static string Encrypt(string publicKey, string text)
    {
        var recipient = new PubKey(publicKey);
        using var ephemeral = new Key();
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var sealedText = Gcm(true, SharedKey(recipient, ephemeral), nonce, Encoding.UTF8.GetBytes(text));

        var ephemeralPub = ephemeral.PubKey.ToBytes();
        var output = new byte[PubKeySize + NonceSize + sealedText.Length];
        ephemeralPub.CopyTo(output, 0);
        nonce.CopyTo(output, PubKeySize);
        sealedText.CopyTo(output, PubKeySize + NonceSize);
        return Convert.ToBase64String(output);
    }

    // Throws (InvalidCipherTextException) if the text was not made for this key pair.
    public string Decrypt(string text)
    {
        var data = Convert.FromBase64String(text);
        if (data.Length < PubKeySize + NonceSize + TagBits / 8)
            throw new ArgumentException("Encrypted text is too short.", nameof(text));

        var ephemeralPub = new PubKey(data.AsSpan(0, PubKeySize).ToArray());
        var nonce = data.AsSpan(PubKeySize, NonceSize).ToArray();
        var sealedText = data.AsSpan(PubKeySize + NonceSize).ToArray();
        using var key = new Key(Encoders.Hex.DecodeData(PrivateKey));
        return Encoding.UTF8.GetString(Gcm(false, SharedKey(ephemeralPub, key), nonce, sealedText));
    }

    // SHA-256 of the x coordinate of the ECDH shared point.
    private static byte[] SharedKey(PubKey pub, Key key) =>
        SHA256.HashData(pub.GetSharedPubkey(key).ToBytes().AsSpan(1));

    private static byte[] Gcm(bool encrypt, byte[] key, byte[] nonce, byte[] input)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(encrypt, new AeadParameters(new KeyParameter(key), TagBits, nonce));
        var output = new byte[cipher.GetOutputSize(input.Length)];
        var length = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        length += cipher.DoFinal(output, length);
        return length == output.Length ? output : output.AsSpan(0, length).ToArray();
    }
}
