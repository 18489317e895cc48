// Stand-in for the outside Welrodex.Cryptography library (no registry serves it): key phrases and public-key encryption over NBitcoin and BouncyCastle.
using System;
using System.Text;
using NBitcoin;
using NBitcoin.DataEncoders;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Welrodex.Cryptography;

public class Mnemonic
{
    private readonly string _phrase;

    // A fresh random 12-word English BIP39 phrase.
    public Mnemonic()
        : this(new NBitcoin.Mnemonic(Wordlist.English, WordCount.Twelve).ToString())
    {
    }

    public Mnemonic(string phrase)
    {
        ArgumentNullException.ThrowIfNull(phrase);
        Words = phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        _phrase = string.Join(' ', Words);
    }

    public string[] Words { get; }

    public string GetPublicKey(string password) => GetKeyPair(password).PublicKey;

    public Keys GetKeyPair(string id)
    {
        var key = ExtKey.CreateFromSeed(DeriveSeed(id)).PrivateKey;
        return new Keys
        {
            PublicKey = key.PubKey.ToHex(),
            PrivateKey = Encoders.Hex.EncodeData(key.ToBytes()),
        };
    }

    public string Encrypt(string id, string text) => Keys.Encrypt(GetKeyPair(id).PublicKey, text);

    public string Decrypt(string password, string text) => GetKeyPair(password).Decrypt(text);

    // BIP39 seed: PBKDF2-HMAC-SHA512(NFKD(phrase), "mnemonic" + NFKD(passphrase), 2048 rounds, 64 bytes),
    // done with BouncyCastle so it does not depend on the platform's PBKDF2.
    private byte[] DeriveSeed(string passphrase)
    {
        var password = Encoding.UTF8.GetBytes(Nfkd(_phrase));
        var salt = Encoding.UTF8.GetBytes(Nfkd("mnemonic" + (passphrase ?? "")));
        var generator = new Pkcs5S2ParametersGenerator(new Sha512Digest());
        generator.Init(password, salt, 2048);
        return ((KeyParameter)generator.GenerateDerivedMacParameters(512)).GetKey();
    }

    // The browser runtime has no NFKD (only NFC/NFD), so fall back to NFD there:
    // same result except for compatibility characters (ligatures, full-width forms).
    private static string Nfkd(string text)
    {
        try
        {
            return text.Normalize(NormalizationForm.FormKD);
        }
        catch (PlatformNotSupportedException)
        {
            return text.Normalize(NormalizationForm.FormD);
        }
    }
}
