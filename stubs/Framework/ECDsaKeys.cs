// Replaces ECDsa.ImportSubjectPublicKeyInfo and VerifyData with a DSASignatureFormat (.NET Core 3+),
// which net48 lacks: the key is read from its DER SubjectPublicKeyInfo (named curves P-256, P-384,
// P-521) and a DER signature is turned into the fixed r||s form that net48 verifies.
namespace System.Security.Cryptography;

/// <summary>How a DSA or ECDSA signature is laid out.</summary>
public enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
    Rfc3279DerSequence,
}

public static class ECDsaKeys
{
    extension(ECDsa key)
    {
        /// <summary>Takes the public key of a DER SubjectPublicKeyInfo.</summary>
        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            var der = new Der(source.ToArray());
            int end = der.Enter(0x30);
            int algorithm = der.Enter(0x30);
            der.Skip(0x06); // id-ecPublicKey
            var curve = Convert.ToBase64String(der.Read(0x06));
            der.At = algorithm;
            var point = der.Read(0x03);
            if (point.Length < 2 || point[0] != 0 || point[1] != 4)
                throw new CryptographicException("The public key is not an uncompressed EC point.");
            int size = (point.Length - 2) / 2;
            key.ImportParameters(new ECParameters
            {
                Curve = curve switch
                {
                    "KoZIzj0DAQc=" => ECCurve.NamedCurves.nistP256,
                    "K4EEACI=" => ECCurve.NamedCurves.nistP384,
                    "K4EEACM=" => ECCurve.NamedCurves.nistP521,
                    _ => throw new CryptographicException("The key's curve is not supported."),
                },
                Q = new ECPoint { X = point.AsSpan(2, size).ToArray(), Y = point.AsSpan(2 + size, size).ToArray() },
            });
            bytesRead = end;
        }

        /// <summary>Checks a signature over the stream's data, in the given layout.</summary>
        public bool VerifyData(Stream data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat format)
        {
            if (format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                return key.VerifyData(data, signature, hashAlgorithm);
            int field = (key.KeySize + 7) / 8;
            var der = new Der(signature);
            try
            {
                der.Enter(0x30);
                var fixedForm = new byte[2 * field];
                if (!Fit(der.Read(0x02), fixedForm, 0, field) || !Fit(der.Read(0x02), fixedForm, field, field))
                    return false;
                return key.VerifyData(data, fixedForm, hashAlgorithm);
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }

    /// <summary>Writes a DER integer right-aligned into its field; false when it does not fit.</summary>
    private static bool Fit(byte[] integer, byte[] target, int offset, int field)
    {
        int start = 0;
        while (start < integer.Length - 1 && integer[start] == 0) start++;
        int length = integer.Length - start;
        if (length > field) return false;
        Buffer.BlockCopy(integer, start, target, offset + field - length, length);
        return true;
    }

    /// <summary>A reader of the few DER elements above.</summary>
    private sealed class Der(byte[] bytes)
    {
        public int At;

        /// <summary>Reads a header of the tag and returns where its contents end; the reader is then at the contents.</summary>
        public int Enter(byte tag)
        {
            if (At >= bytes.Length || bytes[At] != tag) throw new CryptographicException("The DER data is not as expected.");
            int length = bytes[At + 1], at = At + 2;
            if (length > 0x80)
            {
                int count = length - 0x80;
                length = 0;
                for (int i = 0; i < count; i++) length = length << 8 | bytes[at++];
            }
            if (at + length > bytes.Length) throw new CryptographicException("The DER data is cut short.");
            At = at;
            return at + length;
        }

        public byte[] Read(byte tag)
        {
            int end = Enter(tag);
            var contents = bytes.AsSpan(At, end - At).ToArray();
            At = end;
            return contents;
        }

        public void Skip(byte tag) => Read(tag);
    }
}
