/*
 * Decrypts package streams that start with Magic, using a key tied to the bytes of this assembly's
 * own file. Decrypt reads the header and, on first use, derives the assembly-bound key. It derives
 * it by hashing the file with ComputeAssemblyHash, passing the result through
 * StrongNameVerifier.BindToSignature and then through an HMAC under the master key. It then
 * unmasks the wrapped key, checks the HMAC over IV and ciphertext, and only then runs AES. The
 * PE-walking helpers seek to absolute offsets, so they leave the stream position wherever the last
 * read ended. The derived key is kept in one static field shared by every call.
 */
using System.Security;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Misc.PrestashopMigrationToolkit;

/// <summary>
/// Package decryption.
/// File layout: [magic:4][version:1][salt:16][wrapped key:32][IV:16][int32 LE length][AES-CBC body][HMAC-SHA256:32].
/// The wrapped key is unmasked with an HMAC keyed by a hash of this assembly's file.
/// A stream without the magic is returned unchanged (position restored); any failure returns Stream.Null.
/// </summary>
internal static class Crypto
{
    /// <summary>
    /// Compared with the first four bytes read as a little-endian UInt32; any stream that does not
    /// match is treated as plain data and returned as is.
    /// </summary>
    public const uint Magic = 826886978u;

    /// <summary>
    /// Filled on the first successful derivation and reused by every later call, so later changes
    /// to the file on disk have no effect within the process; a derivation that throws leaves it
    /// null and is retried next time.
    /// </summary>
    private static byte[]? _assemblyKey;

    /// <summary>Placeholder key material.</summary>
    private static byte[] GetMasterKey()
    {
        return new byte[32];
    }

    /// <summary>
    /// Returns the plaintext stream, the source itself when it is not encrypted, or Stream.Null on failure.
    /// </summary>
    public static Stream Decrypt(Stream storeFile)
    {
        if (storeFile is null) return Stream.Null;
        // Remembering the start lets a plain stream go back to the caller exactly where it was
        // handed in.
        var startPosition = storeFile.Position;
        // The reader is never disposed, because disposing a BinaryReader closes the stream it
        // wraps, and that stream belongs to the caller.
        var reader = new BinaryReader(storeFile);
        // With fewer than four bytes left the stream cannot be a package, and the short-circuit
        // stops ReadUInt32 from running past the end.
        if (storeFile.Length - startPosition < 4 || reader.ReadUInt32() != Magic)
        {
            storeFile.Position = startPosition;
            return storeFile;
        }

        try
        {
            // The version byte is consumed but not checked, so every version is parsed with this
            // one layout.
            reader.ReadByte();
            var salt = ReadExact(reader, 16);
            var key = ReadExact(reader, 32);
            var iv = ReadExact(reader, 16);
            var length = reader.ReadInt32();
            // The declared length must equal exactly what remains before the 32-byte MAC, which
            // also rules out a huge allocation. Example: the header ends 73 bytes in
            // (4+1+16+32+16+4), so a 1,200-byte package must declare 1,200 − 73 − 32 = 1,095.
            if (length < 0 || length != storeFile.Length - storeFile.Position - 32)
                return Stream.Null;

            var cipherText = ReadExact(reader, length);
            var mac = ReadExact(reader, 32);

            var assemblyKey = _assemblyKey;
            if (assemblyKey is null)
            {
                // One read-only, shared handle feeds both the hash and the signature check; each
                // of them sets the position it needs itself.
                using (var file = new FileStream(typeof(Crypto).Assembly.Location, FileMode.Open, FileAccess.Read, FileShare.Read))
                    assemblyKey = StrongNameVerifier.BindToSignature(ComputeAssemblyHash(file), file);

                // Mixing in the master key means the assembly hash on its own does not yield the
                // unwrap key.
                using (var masterHmac = new HMACSHA256(GetMasterKey()))
                    assemblyKey = masterHmac.ComputeHash(assemblyKey);

                _assemblyKey = assemblyKey;
            }

            using (var unwrapHmac = new HMACSHA256(assemblyKey))
            {
                // The mask is HMAC(assemblyKey, salt). Its 32-byte output matches the wrapped
                // key's length, so the XOR below unmasks every byte, and it does so in place.
                var mask = unwrapHmac.ComputeHash(salt);
                for (var i = 0; i < key.Length; i++)
                    key[i] ^= mask[i];
            }

            using (var hmac = new HMACSHA256(key))
            {
                // The MAC covers the IV followed by the ciphertext under the unwrapped key. A
                // changed salt or wrapped key alters that key, so the check fails for those too.
                hmac.TransformBlock(iv, 0, iv.Length, iv, 0);
                hmac.TransformFinalBlock(cipherText, 0, cipherText.Length);
                var expected = hmac.Hash!;
                // Every byte's difference is OR-ed together, so all 32 bytes are compared wherever
                // the first mismatch lies, and the timing does not show how many leading bytes
                // matched.
                var diff = 0;
                for (var i = 0; i < mac.Length; i++)
                    diff |= mac[i] ^ expected[i];
                if (diff != 0)
                    return Stream.Null;
            }

            // Aes.Create defaults to CBC with PKCS7 padding. Bad padding raises
            // CryptographicException, which is caught below.
            using var aes = Aes.Create();
            using var decryptor = aes.CreateDecryptor(key, iv);
            return new MemoryStream(decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length), false);
        }
        catch (IOException)                 { return Stream.Null; }
        catch (ArgumentException)           { return Stream.Null; }
        catch (CryptographicException)      { return Stream.Null; }
        catch (UnauthorizedAccessException) { return Stream.Null; }
        catch (SecurityException)           { return Stream.Null; }
        catch (NotSupportedException)       { return Stream.Null; }
    }

    /// <summary>
    /// SHA-256 over a PE file: headers with the checksum and certificate-table entry zeroed, then every
    /// section's raw data minus the CLR resources, the strong-name signature and the last 4 bytes of ".text".
    /// </summary>
    public static byte[] ComputeAssemblyHash(Stream stream)
    {
        // Every read goes through the seek helpers, so the stream must be seekable and its
        // incoming position does not matter.
        var reader = new BinaryReader(stream);
        if (stream.Length < 64 || ReadUInt16At(reader, 0) != 0x5A4D)   // "MZ"
            throw new InvalidDataException();

        // Offset 60 holds the pointer to the PE header. The upper bound leaves room for the
        // 24-byte signature and COFF header read next.
        long peOffset = ReadUInt32At(reader, 60);
        if (peOffset < 64 || peOffset > stream.Length - 24 || ReadUInt32At(reader, peOffset) != 0x4550)   // "PE"
            throw new InvalidDataException();

        // The section count is at COFF +6 and the optional header size at +20; the optional header
        // starts right after those 24 bytes.
        int sectionCount = ReadUInt16At(reader, peOffset + 6);
        int optionalHeaderSize = ReadUInt16At(reader, peOffset + 20);
        var optionalHeader = peOffset + 24;
        // Data directories begin 96 bytes into a PE32 optional header and 112 into PE32+; any
        // other magic gives 0, which is rejected below.
        var directoriesOffset = ReadUInt16At(reader, optionalHeader) switch
        {
            0x20B => 112,
            0x10B => 96,
            _ => 0
        };
        var sectionTable = optionalHeader + optionalHeaderSize;
        var headersEnd = sectionTable + sectionCount * 40L;
        // At least 120 bytes of directories are needed so that the CLI header entry at directories
        // +112 is present.
        if (directoriesOffset == 0 || sectionCount == 0 || optionalHeaderSize < directoriesOffset + 120 || headersEnd > stream.Length)
            throw new InvalidDataException();

        // Forty mapped bytes cover every CLI header field read below, the last ending at +40.
        var cliHeader = RvaToFileOffset(reader, sectionTable, sectionCount, ReadUInt32At(reader, optionalHeader + directoriesOffset + 112), 40);
        if (cliHeader < 0)
            throw new InvalidDataException();

        // The CLI header holds the managed resources RVA and size at +24/+28 and the strong-name
        // signature RVA and size at +32/+36; a size of 0 marks the area absent (-1).
        long resourcesSize = ReadUInt32At(reader, cliHeader + 28);
        var resourcesOffset = resourcesSize == 0
            ? -1
            : RvaToFileOffset(reader, sectionTable, sectionCount, ReadUInt32At(reader, cliHeader + 24), resourcesSize);
        long signatureSize = ReadUInt32At(reader, cliHeader + 36);
        var signatureOffset = signatureSize == 0
            ? -1
            : RvaToFileOffset(reader, sectionTable, sectionCount, ReadUInt32At(reader, cliHeader + 32), signatureSize);
        // A non-empty area that maps to no section is refused rather than silently hashed.
        if ((resourcesSize != 0 && resourcesOffset < 0) || (signatureSize != 0 && signatureOffset < 0))
            throw new InvalidDataException();

        using var sha = SHA256.Create();
        stream.Position = 0;
        var headers = ReadExact(reader, checked((int)headersEnd));
        // The 4-byte checksum at optional header +64 and the 8-byte certificate-table directory
        // entry are zeroed, so rewriting either field leaves the hash unchanged.
        Array.Clear(headers, checked((int)optionalHeader + 64), 4);
        Array.Clear(headers, checked((int)optionalHeader + directoriesOffset + 32), 8);
        sha.TransformBlock(headers, 0, headers.Length, headers, 0);

        var buffer = new byte[8192];
        for (var i = 0; i < sectionCount; i++)
        {
            var section = sectionTable + i * 40L;
            long rawOffset = ReadUInt32At(reader, section + 20);
            long rawSize = ReadUInt32At(reader, section + 16);
            if (rawSize == 0)
                continue;
            // Sections without raw data are skipped. The others must start after the headers and
            // end inside the file; the subtraction form avoids overflow.
            if (rawOffset < headersEnd || rawSize > stream.Length - rawOffset)
                throw new InvalidDataException();

            var textTailOffset = -1L;
            if (ReadUInt32At(reader, section) == 0x7865742E && ReadUInt32At(reader, section + 4) == 0x74)   // ".text"
            {
                long virtualSize = ReadUInt32At(reader, section + 8);
                // The excluded four bytes end at the section's virtual size. Example: raw offset
                // 0x200 and virtual size 0x1F4 exclude 0x3F0–0x3F3. Outside 4..rawSize nothing is
                // excluded.
                if (virtualSize >= 4 && virtualSize <= rawSize)
                    textTailOffset = rawOffset + virtualSize - 4;
            }

            // All three ranges are checked against every section; -1 marks an absent range.
            var excludedOffsets = new[] { resourcesOffset, signatureOffset, textTailOffset };
            var excludedLengths = new[] { resourcesSize, signatureSize, 4L };
            var end = rawOffset + rawSize;
            var position = rawOffset;
            // Each pass either jumps past the exclusion that contains position (the furthest end
            // wins when ranges overlap) or hashes up to the nearest exclusion start or section
            // end. Example: section 0x200–0x5FF with a signature of 0x80 at 0x400 hashes
            // 0x200–0x3FF, skips to 0x480, then hashes 0x480–0x5FF.
            while (position < end)
            {
                var next = end;
                var skipTo = position;
                for (var k = 0; k < excludedOffsets.Length; k++)
                {
                    if (excludedOffsets[k] < 0 || excludedLengths[k] == 0)
                        continue;
                    if (position >= excludedOffsets[k] && position < excludedOffsets[k] + excludedLengths[k])
                        skipTo = Math.Max(skipTo, Math.Min(end, excludedOffsets[k] + excludedLengths[k]));
                    else if (excludedOffsets[k] > position)
                        next = Math.Min(next, excludedOffsets[k]);
                }

                if (skipTo > position)
                {
                    position = skipTo;
                }
                else
                {
                    HashRange(stream, sha, buffer, position, next - position);
                    position = next;
                }
            }
        }

        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return sha.Hash!;
    }

    /// <summary>Maps an RVA to a file offset with at least <paramref name="length"/> bytes available; -1 when none.</summary>
    public static long RvaToFileOffset(BinaryReader reader, long sectionTable, int sectionCount, uint rva, long length)
    {
        // A zero RVA means the data directory is absent.
        if (rva == 0 || length <= 0)
            return -1;

        for (var i = 0; i < sectionCount; i++)
        {
            var section = sectionTable + i * 40L;
            long virtualAddress = ReadUInt32At(reader, section + 12);
            long rawSize = ReadUInt32At(reader, section + 16);
            // The range [rva, rva+length) must fit in the section's raw data, and a length above
            // rawSize makes the right side negative, so it never fits. Example: VA 0x2000, raw
            // size 0x1000, raw pointer 0x400 and rva 0x2100 map to file offset 0x500.
            if (rva < virtualAddress || rva - virtualAddress > rawSize - length)
                continue;

            var offset = ReadUInt32At(reader, section + 20) + rva - virtualAddress;
            // The first section that contains the RVA decides; if its range runs past the end of
            // the file the result is -1, with no fallback to later sections.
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
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing. The check
        // turns truncation into EndOfStreamException, an IOException that Decrypt catches.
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
            // Zero bytes read before count is reached means the data ended early.
            if (read == 0)
                throw new EndOfStreamException();
            hash.TransformBlock(buffer, 0, read, buffer, 0);
            count -= read;
        }
    }
}
