/*
 * Checks an assembly's strong-name RSA signature against a public key blob and uses the result to
 * pass an assembly hash through unchanged or to scramble it. Verify parses the PE and CLI headers
 * itself and hashes the headers and section data as Crypto does, except that only the signature
 * bytes are left out. It then checks the stored signature with PKCS#1 v1.5 against the blob's
 * modulus and exponent. It seeks the shared stream freely and leaves it positioned wherever the
 * last read ended. Parse, I/O and crypto errors all become a false result.
 */
using System.Security.Cryptography;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit;

/// <summary>
/// Checks the strong-name signature of an assembly file against an embedded RSA public key blob.
/// </summary>
internal static class StrongNameVerifier
{
    private static byte[]? GetPublicKeyBlob()
    {
        return null;
    }

    /// <summary>
    /// Returns the hash unchanged when no key is embedded or the signature verifies;
    /// otherwise returns an HMAC of the hash so that derived keys no longer match.
    /// </summary>
    internal static byte[] BindToSignature(byte[] hash, Stream assembly)
    {
        var publicKeyBlob = GetPublicKeyBlob();
        // Without a blob the stream is never read and the hash passes through as is.
        if (publicKeyBlob is null || Verify(assembly, publicKeyBlob))
            return hash;

        // Keying the HMAC with the blob gives a value unrelated to the input, so anything derived
        // from it silently stops matching instead of raising an error.
        using var hmac = new HMACSHA256(publicKeyBlob);
        return hmac.ComputeHash(hash);
    }

    internal static bool Verify(Stream stream, byte[] publicKeyBlob)
    {
        try
        {
            // Thirty-three bytes is the least the blob checks below can read (a 32-byte header
            // plus one modulus byte); a non-seekable stream is refused because every read seeks.
            if (publicKeyBlob == null || publicKeyBlob.Length < 33 || !stream.CanSeek)
                return false;

            var reader = new BinaryReader(stream);
            if (stream.Length < 64 || ReadUInt16At(reader, 0) != 0x5A4D)   // "MZ"
                return false;

            long peOffset = ReadUInt32At(reader, 60);
            if (peOffset < 64 || peOffset > stream.Length - 24 || ReadUInt32At(reader, peOffset) != 0x4550)   // "PE"
                return false;

            int sectionCount = ReadUInt16At(reader, peOffset + 6);
            int optionalHeaderSize = ReadUInt16At(reader, peOffset + 20);
            var optionalHeader = peOffset + 24;
            int magic = ReadUInt16At(reader, optionalHeader);
            if (magic != 0x10B && magic != 0x20B)
                return false;

            var directoriesOffset = magic == 0x10B ? 96 : 112;
            if (optionalHeaderSize < directoriesOffset + 120 || sectionCount == 0)
                return false;

            var sectionTable = optionalHeader + optionalHeaderSize;
            var headersEnd = sectionTable + sectionCount * 40L;
            // The field 4 bytes before the directories is NumberOfRvaAndSizes; fewer than 15
            // entries means there is no CLI header directory.
            if (headersEnd > stream.Length || ReadUInt32At(reader, optionalHeader + directoriesOffset - 4) < 15)
                return false;

            var cliHeader = RvaToFileOffset(reader, sectionTable, sectionCount, ReadUInt32At(reader, optionalHeader + directoriesOffset + 112), 40);
            if (cliHeader < 0 || (ReadUInt32At(reader, cliHeader + 16) & 8) == 0)   // strong-name-signed flag
                return false;

            var signatureSize = ReadUInt32At(reader, cliHeader + 36);
            // The size is passed as the required length, so a zero size gives -1, which fails the
            // signatureOffset < headersEnd test below.
            var signatureOffset = RvaToFileOffset(reader, sectionTable, sectionCount, ReadUInt32At(reader, cliHeader + 32), signatureSize);

            // The blob is a 12-byte strong-name header followed by a CryptoAPI PUBLICKEYBLOB. The
            // header holds the hash algorithm at 4 and the length of the rest at 8. The key itself
            // has type 6 and version 2 at 12–13, magic at 20, bit length at 24, exponent at 28 and
            // modulus from 32.
            if (BitConverter.ToUInt32(publicKeyBlob, 8) != publicKeyBlob.Length - 12
                || publicKeyBlob[12] != 6
                || publicKeyBlob[13] != 2
                || BitConverter.ToUInt32(publicKeyBlob, 20) != 0x31415352)   // "RSA1"
                return false;

            var bitLength = BitConverter.ToUInt32(publicKeyBlob, 24);
            // Example: a 1024-bit key needs a 32 + 128 = 160-byte blob and a 128-byte signature
            // placed after the headers.
            if (bitLength < 512 || bitLength > 16384 || bitLength % 8 != 0
                || publicKeyBlob.Length != 32 + bitLength / 8
                || signatureSize != bitLength / 8
                || signatureOffset < headersEnd)
                return false;

            string hashName;
            HashAlgorithm hash;
            // The hash algorithm ID selects the digest; 0 is treated as SHA1, like 0x8004.
            switch (BitConverter.ToUInt32(publicKeyBlob, 4))
            {
                case 0:
                case 0x8004:
                    hashName = "SHA1";
                    hash = SHA1.Create();
                    break;
                case 0x800C:
                    hashName = "SHA256";
                    hash = SHA256.Create();
                    break;
                case 0x800D:
                    hashName = "SHA384";
                    hash = SHA384.Create();
                    break;
                case 0x800E:
                    hashName = "SHA512";
                    hash = SHA512.Create();
                    break;
                default:
                    return false;
            }

            byte[] digest;
            using (hash)
            {
                stream.Position = 0;
                var headers = ReadExact(reader, checked((int)headersEnd));
                // The checksum and certificate-table entry are zeroed exactly as in
                // Crypto.ComputeAssemblyHash, so both hashes see the same header bytes.
                Array.Clear(headers, checked((int)optionalHeader + 64), 4);
                Array.Clear(headers, checked((int)optionalHeader + directoriesOffset + 32), 8);
                hash.TransformBlock(headers, 0, headers.Length, headers, 0);

                var buffer = new byte[8192];
                for (var i = 0; i < sectionCount; i++)
                {
                    var section = sectionTable + i * 40L;
                    long rawSize = ReadUInt32At(reader, section + 16);
                    long rawOffset = ReadUInt32At(reader, section + 20);
                    if (rawSize == 0)
                        continue;
                    // The bound is written as Length − rawSize so that the sum cannot overflow.
                    if (rawOffset < headersEnd || rawOffset > stream.Length - rawSize)
                        return false;

                    var end = rawOffset + rawSize;
                    if (signatureOffset >= rawOffset && signatureOffset < end)
                    {
                        // A signature crossing the section end fails. Example: section 0x200–0x7FF
                        // with 0x80 bytes at 0x300 hashes 0x200–0x2FF, then 0x380–0x7FF.
                        if (signatureOffset + signatureSize > end)
                            return false;
                        HashRange(stream, hash, buffer, rawOffset, signatureOffset - rawOffset);
                        HashRange(stream, hash, buffer, signatureOffset + signatureSize, end - signatureOffset - signatureSize);
                    }
                    else
                    {
                        HashRange(stream, hash, buffer, rawOffset, rawSize);
                    }
                }

                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                digest = hash.Hash!;
            }

            stream.Position = signatureOffset;
            var signature = ReadExact(reader, checked((int)signatureSize));
            // The signature is stored little-endian, while RSA verification expects big-endian,
            // hence the reversal.
            Array.Reverse(signature);

            // The blob's modulus and exponent are also little-endian and are reversed for
            // RSAParameters; the exponent keeps all four bytes.
            var modulus = new byte[(int)(bitLength / 8)];
            Buffer.BlockCopy(publicKeyBlob, 32, modulus, 0, modulus.Length);
            Array.Reverse(modulus);

            var exponent = new byte[4];
            Buffer.BlockCopy(publicKeyBlob, 28, exponent, 0, 4);
            Array.Reverse(exponent);

            using var rsa = RSA.Create();
            rsa.ImportParameters(new RSAParameters { Modulus = modulus, Exponent = exponent });
            var deformatter = new RSAPKCS1SignatureDeformatter(rsa);
            deformatter.SetHashAlgorithm(hashName);
            // A mismatch returns false rather than throwing.
            return deformatter.VerifySignature(digest, signature);
        }
        catch (IOException)            { return false; }
        catch (ArgumentException)      { return false; }
        catch (OverflowException)      { return false; }
        catch (CryptographicException) { return false; }
    }

    /// <summary>
    /// Works like Crypto.RvaToFileOffset but takes a uint length, so the CLI header's size passes
    /// straight in; a length of 0 means absent.
    /// </summary>
    private static long RvaToFileOffset(BinaryReader reader, long sectionTable, int sectionCount, uint rva, uint length)
    {
        if (rva == 0 || length == 0)
            return -1;

        for (var i = 0; i < sectionCount; i++)
        {
            var section = sectionTable + i * 40L;
            long virtualAddress = ReadUInt32At(reader, section + 12);
            long rawSize = ReadUInt32At(reader, section + 16);
            if (rva < virtualAddress || rva - virtualAddress > rawSize - length)
                continue;

            var offset = ReadUInt32At(reader, section + 20) + rva - virtualAddress;
            return offset <= reader.BaseStream.Length - length ? offset : -1;
        }

        return -1;
    }

    private static ushort ReadUInt16At(BinaryReader reader, long position)
    {
        reader.BaseStream.Position = position;
        return reader.ReadUInt16();
    }

    private static uint ReadUInt32At(BinaryReader reader, long position)
    {
        reader.BaseStream.Position = position;
        return reader.ReadUInt32();
    }

    private static byte[] ReadExact(BinaryReader reader, int count)
    {
        var bytes = reader.ReadBytes(count);
        if (bytes.Length != count)
            throw new EndOfStreamException();
        return bytes;
    }

    private static void HashRange(Stream stream, HashAlgorithm hash, byte[] buffer, long offset, long count)
    {
        stream.Position = offset;
        while (count > 0)
        {
            var read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
            if (read == 0)
                throw new EndOfStreamException();
            hash.TransformBlock(buffer, 0, read, buffer, 0);
            count -= read;
        }
    }
}
