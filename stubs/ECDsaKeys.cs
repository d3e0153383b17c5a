// Stands in for the .NET members that read an EC public key in SubjectPublicKeyInfo form and check
// a DER-encoded ECDSA signature, which .NET Framework 4.8 lacks; compiled into the net48 build
// only. The DER parsing is handed to System.Formats.Asn1.
using System.Formats.Asn1;

namespace System.Security.Cryptography
{
    public enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }
}

namespace AgentGate
{
    using System.Security.Cryptography;

    static class ECDsaKeys
    {
        extension(ECDsa key)
        {
            public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
            {
                try
                {
                    AsnDecoder.ReadEncodedValue(source, AsnEncodingRules.DER, out _, out _, out bytesRead);
                    var info = new AsnReader(source.Slice(0, bytesRead).ToArray(), AsnEncodingRules.DER).ReadSequence();
                    var algorithm = info.ReadSequence();
                    if (algorithm.ReadObjectIdentifier() != "1.2.840.10045.2.1") throw new CryptographicException("The key is not an EC public key.");
                    var curve = ECCurve.CreateFromValue(algorithm.ReadObjectIdentifier());
                    var point = info.ReadBitString(out _);
                    // Only the uncompressed form, 0x04 followed by X and Y.
                    if (point.Length < 3 || point[0] != 4 || point.Length % 2 == 0) throw new CryptographicException("Unsupported EC point.");
                    int size = (point.Length - 1) / 2;
                    key.ImportParameters(new ECParameters { Curve = curve, Q = new ECPoint { X = point[1..(size + 1)], Y = point[(size + 1)..] } });
                }
                catch (AsnContentException e) { throw new CryptographicException(e.Message, e); }
            }

            /// <summary>
            /// A DER signature, a sequence of the integers r and s, becomes r‖s in fixed fields of
            /// the key's size, the form that .NET Framework's VerifyData takes.
            /// </summary>
            public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
            {
                if (signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation) return key.VerifyData(data, signature, hashAlgorithm);
                int size = (key.KeySize + 7) / 8;
                var fixedFields = new byte[2 * size];
                try
                {
                    var reader = new AsnReader(signature, AsnEncodingRules.DER);
                    var sequence = reader.ReadSequence();
                    reader.ThrowIfNotEmpty();
                    for (int i = 1; i <= 2; i++)
                    {
                        var integer = sequence.ReadIntegerBytes().ToArray().SkipWhile(b => b == 0).ToArray();
                        if (integer.Length > size) return false;
                        integer.CopyTo(fixedFields, i * size - integer.Length);
                    }
                    sequence.ThrowIfNotEmpty();
                }
                catch (AsnContentException) { return false; }
                return key.VerifyData(data, fixedFields, hashAlgorithm);
            }
        }
    }
}
