// Stand-in for the CNG classes that Mono leaves unimplemented (CngKey.Create/Import/Export and
// ECDsaCng throw NotImplementedException there). It is compiled only off Windows. Because these
// classes are in the global namespace, the compiler picks them before the ones that
// "using System.Security.Cryptography;" brings in, so the calling code stays the same.
// Only ECDSA P-256 is supported. BouncyCastle does the math, and the key blobs use Windows' own
// format (BCRYPT_ECCKEY_BLOB): uint32 magic (little-endian), uint32 cbKey = 32, X, Y [, d], each
// 32 bytes big-endian.
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.EC;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using BigInteger = Org.BouncyCastle.Math.BigInteger;
using BigIntegers = Org.BouncyCastle.Utilities.BigIntegers;

class CngKey : IDisposable
{
    const uint PublicMagic = 0x31534345, PrivateMagic = 0x32534345; // "ECS1", "ECS2": ECDSA P-256
    internal static readonly ECDomainParameters P256 = new ECDomainParameters(CustomNamedCurves.GetByName("secp256r1"));
    internal ECPublicKeyParameters Public;
    internal ECPrivateKeyParameters Private; // null for a key imported from a public blob
    bool exportable;

    public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters parameters)
    {
        if (algorithm != CngAlgorithm.ECDsaP256) throw new NotSupportedException("This CngKey stand-in only does ECDsaP256.");
        if (keyName != null) throw new NotSupportedException("This CngKey stand-in only makes ephemeral (unnamed) keys.");
        var gen = new ECKeyPairGenerator("ECDSA");
        gen.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        var policy = parameters?.ExportPolicy ?? 0;
        return new CngKey
        {
            Public = (ECPublicKeyParameters)pair.Public,
            Private = (ECPrivateKeyParameters)pair.Private,
            exportable = (policy & CngExportPolicies.AllowPlaintextExport) != 0,
        };
    }

    public static CngKey Import(byte[] blob, CngKeyBlobFormat format)
    {
        if (blob == null) throw new ArgumentNullException(nameof(blob));
        var isPrivate = IsPrivate(format);
        if (blob.Length != (isPrivate ? 104 : 72) || BitConverter.ToUInt32(blob, 0) != (isPrivate ? PrivateMagic : PublicMagic)
            || BitConverter.ToUInt32(blob, 4) != 32)
            throw new CryptographicException("The parameter is incorrect (not a P-256 ECDSA " + format.Format + ").");
        try
        {
            var point = new byte[65];
            point[0] = 0x04; // uncompressed point: 04 || X || Y
            Buffer.BlockCopy(blob, 8, point, 1, 64);
            var key = new CngKey { Public = new ECPublicKeyParameters("ECDSA", P256.Curve.DecodePoint(point), P256), exportable = true };
            if (isPrivate)
            {
                key.Private = new ECPrivateKeyParameters("ECDSA", new BigInteger(1, blob, 72, 32), P256);
                if (!P256.G.Multiply(key.Private.D).Normalize().Equals(key.Public.Q))
                    throw new ArgumentException("d does not match X, Y");
            }
            return key;
        }
        catch (ArgumentException e) // BouncyCastle's answer to a point off the curve or d out of range
        {
            throw new CryptographicException("The parameter is incorrect (invalid P-256 key).", e);
        }
    }

    public byte[] Export(CngKeyBlobFormat format)
    {
        var isPrivate = IsPrivate(format);
        if (isPrivate && Private == null) throw new CryptographicException("The key has no private part to export.");
        if (isPrivate && !exportable) throw new CryptographicException("The requested operation is not supported (key not created with AllowPlaintextExport).");
        var blob = new byte[isPrivate ? 104 : 72];
        BitConverter.GetBytes(isPrivate ? PrivateMagic : PublicMagic).CopyTo(blob, 0);
        BitConverter.GetBytes(32u).CopyTo(blob, 4);
        Buffer.BlockCopy(Public.Q.GetEncoded(false), 1, blob, 8, 64); // skip the 04 prefix
        if (isPrivate) BigIntegers.AsUnsignedByteArray(32, Private.D).CopyTo(blob, 72);
        return blob;
    }

    static bool IsPrivate(CngKeyBlobFormat format)
    {
        if (format == CngKeyBlobFormat.EccPrivateBlob) return true;
        if (format == CngKeyBlobFormat.EccPublicBlob) return false;
        throw new NotSupportedException("This CngKey stand-in only does EccPublicBlob and EccPrivateBlob.");
    }

    public void Dispose() { Private = null; }
}

class ECDsaCng : IDisposable
{
    readonly CngKey key;

    public ECDsaCng(CngKey key) { this.key = key ?? throw new ArgumentNullException(nameof(key)); }

    // SHA-256, then ECDSA; the signature is r || s, 32 bytes each (IEEE P1363), as Windows gives it.
    static DsaDigestSigner Signer() => new DsaDigestSigner(new ECDsaSigner(), DigestUtilities.GetDigest("SHA-256"), PlainDsaEncoding.Instance);

    public byte[] SignData(byte[] data)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (key.Private == null) throw new CryptographicException("The key has no private part to sign with.");
        var s = Signer();
        s.Init(true, new ParametersWithRandom(key.Private, new SecureRandom()));
        s.BlockUpdate(data, 0, data.Length);
        return s.GenerateSignature();
    }

    public bool VerifyData(byte[] data, byte[] signature)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (signature == null) throw new ArgumentNullException(nameof(signature));
        if (signature.Length != 64) return false;
        var s = Signer();
        s.Init(false, key.Public);
        s.BlockUpdate(data, 0, data.Length);
        try { return s.VerifySignature(signature); }
        catch (ArgumentException) { return false; } // r or s is 0 or not below the curve order
    }

    public void Dispose() { }
}
