// Stands in for System.Security.Cryptography.ECDsa, with only the members Updates.Verify and
// SelfTest call. net48 has no PEM import, and Mono's ECDsa.Create throws NotImplementedException,
// so the work goes to BouncyCastle: named-curve keys (P-256), signatures in the IEEE P1363 form
// (r then s) that .NET writes, and SubjectPublicKeyInfo PEM.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.X509;

namespace PublisherToPDF;

internal sealed class ECDsa : IDisposable
{
    private AsymmetricKeyParameter? publicKey, privateKey;

    /// <summary>An instance without a key, for ImportFromPem.</summary>
    public static ECDsa Create() => new();

    /// <summary>A new key pair on the named curve, such as ECCurve.NamedCurves.nistP256.</summary>
    public static ECDsa Create(ECCurve curve)
    {
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(new DerObjectIdentifier(curve.Oid.Value), new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return new() { publicKey = pair.Public, privateKey = pair.Private };
    }

    public void ImportFromPem(string input)
    {
        PemObject? pem;
        try { pem = new PemReader(new StringReader(input)).ReadPemObject(); }
        catch (Exception exception) { throw new ArgumentException("The PEM text is malformed.", nameof(input), exception); }
        if (pem?.Type != "PUBLIC KEY") throw new ArgumentException("No supported key formats were found.", nameof(input));
        try { publicKey = PublicKeyFactory.CreateKey(pem.Content) as ECPublicKeyParameters ?? throw new CryptographicException("The key is not an EC key."); }
        catch (Exception exception) when (exception is not CryptographicException) { throw new CryptographicException("The public key is invalid.", exception); }
        privateKey = null;
    }

    public string ExportSubjectPublicKeyInfoPem()
    {
        var text = new StringWriter();
        new PemWriter(text).WriteObject(new PemObject("PUBLIC KEY", SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey ?? throw new CryptographicException("No key was imported.")).GetEncoded()));
        return text.ToString();
    }

    public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm)
    {
        var signer = Signer(hashAlgorithm);
        signer.Init(true, privateKey ?? throw new CryptographicException("The key has no private part."));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.GenerateSignature();
    }

    /// <summary>False for a signature that does not match, including one of the wrong length.</summary>
    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
    {
        var signer = Signer(hashAlgorithm);
        signer.Init(false, publicKey ?? throw new CryptographicException("No key was imported."));
        signer.BlockUpdate(data, 0, data.Length);
        return signer.VerifySignature(signature);
    }

    // PLAIN-ECDSA is BouncyCastle's name for the fixed-length r-then-s encoding.
    private static ISigner Signer(HashAlgorithmName hashAlgorithm) => SignerUtilities.GetSigner(hashAlgorithm.Name + "withPLAIN-ECDSA");

    public void Dispose() { publicKey = privateKey = null; }
}
