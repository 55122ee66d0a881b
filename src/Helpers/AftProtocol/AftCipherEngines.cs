/*
 * Implements two encrypt-only block ciphers behind IBlockCipher: GOST on 8-byte blocks and MARS on
 * 16-byte blocks. A caller runs SetKey once, which expands the raw key into a per-instance word
 * array, and then calls EncryptBlock per block. SetKey must come first, since the expanded key is
 * filled only there. Both ciphers read and write blocks as little-endian 32-bit words and take
 * their substitution data from AftCipherTables.
 */
using System;
using System.Buffers.Binary;

namespace ObbeLix.Client.Helpers.AftProtocol;

/// <summary>GOST 28147-89 block cipher.</summary>
internal sealed class GostBlockCipher : IBlockCipher
{
    public int BlockSize => 8;

    public void SetKey(ReadOnlySpan<byte> key)
    {
        // Keys longer than 32 bytes are cut to 32 and shorter ones are zero-padded, so an empty
        // key still yields eight words.
        int lengthInBytes = Math.Min(key.Length, 32);
        Span<byte> paddedKey = stackalloc byte[32];
        paddedKey.Clear();
        key[..lengthInBytes].CopyTo(paddedKey);
        for (int srcIndex = 0; srcIndex < 8; srcIndex++)
            _key[srcIndex] = (uint)(paddedKey[4 * srcIndex]
                                    | (paddedKey[4 * srcIndex + 1] << 8)
                                    | (paddedKey[4 * srcIndex + 2] << 16)
                                    | (paddedKey[4 * srcIndex + 3] << 24));
    }

    public void EncryptBlock(ReadOnlySpan<byte> input, Span<byte> output)
    {
        uint n1 = BinaryPrimitives.ReadUInt32LittleEndian(input);
        uint n2 = BinaryPrimitives.ReadUInt32LittleEndian(input[4..]);

        // The 32 rounds use key words 0 to 7 three times, then 7 down to 0 once. Each round adds a
        // key word mod 2^32, runs F and XORs the result into the other half.
        for (int roundGroup = 0; roundGroup < 3; roundGroup++)
        {
            n2 ^= F(n1 + _key[0]); n1 ^= F(n2 + _key[1]);
            n2 ^= F(n1 + _key[2]); n1 ^= F(n2 + _key[3]);
            n2 ^= F(n1 + _key[4]); n1 ^= F(n2 + _key[5]);
            n2 ^= F(n1 + _key[6]); n1 ^= F(n2 + _key[7]);
        }
        n2 ^= F(n1 + _key[7]); n1 ^= F(n2 + _key[6]);
        n2 ^= F(n1 + _key[5]); n1 ^= F(n2 + _key[4]);
        n2 ^= F(n1 + _key[3]); n1 ^= F(n2 + _key[2]);
        n2 ^= F(n1 + _key[1]); n1 ^= F(n2 + _key[0]);

        // n2, read from bytes 4 to 7, is written first and n1 second.
        BinaryPrimitives.WriteUInt32LittleEndian(output, n2);
        BinaryPrimitives.WriteUInt32LittleEndian(output[4..], n1);
    }

    private readonly uint[] _key = new uint[8];

    /// <summary>
    /// Splits x into four bytes, looks each up in its own 256-entry row of GostSTable, and XORs the
    /// four results.
    /// </summary>
    private static uint F(uint x)
    {
        var s = AftCipherTables.GostSTable;
        // The shift keeps the top index within 0 to 255 without a mask. The other three bytes are
        // masked.
        return s[3, x >> 24] ^ s[2, x >> 16 & 255] ^ s[1, x >> 8 & 255] ^ s[0, x & 255];
    }
}

/// <summary>MARS block cipher.</summary>
internal sealed class MarsBlockCipher : IBlockCipher
{
    public int BlockSize => 16;

    public void SetKey(ReadOnlySpan<byte> key)
    {
        // Keys longer than 160 bytes are cut to 160 and shorter ones are zero-padded.
        int keyLengthInBytes = Math.Min(key.Length, 160);
        var keyWords = new uint[40];
        Span<byte> paddedKey = stackalloc byte[160];
        keyWords.AsSpan().Clear();
        paddedKey.Clear();
        key[..keyLengthInBytes].CopyTo(paddedKey);
        // Load the key as little-endian words.
        for (int writeIndex = 0; writeIndex < keyLengthInBytes / 4 + 1 && writeIndex < 40; writeIndex++)
            keyWords[writeIndex] = BinaryPrimitives.ReadUInt32LittleEndian(paddedKey[(4 * writeIndex)..]);

        // An empty key would make wordCount zero and break i % wordCount below, so it is raised to
        // 1. A 16-byte key gives wordCount 4: the load loop fills five words (the fifth is zero
        // padding), but only words 0 to 3 are cycled in.
        int wordCount = keyLengthInBytes / 4;
        if (wordCount == 0) wordCount = 1;

        var schedule = new uint[47];
        // Words 0 to 6 seed the recurrence, so each new word i+7 depends on words i and i+5.
        Array.Copy(AftCipherTables.MarsVk, 0, schedule, 0, 7);

        for (int i = 0; i < 39; i++)
        {
            uint combined = schedule[i] ^ schedule[i + 5];
            schedule[i + 7] = LRot32(combined, 3) ^ keyWords[i % wordCount] ^ (uint)i;
        }
        // Words 7 to 46 then act as a ring of 40. Each stirring pass adds to every word an S-box
        // entry chosen by the low nine bits of the word before it, and word 7 wraps round to use
        // word 46.
        schedule[46] = (uint)wordCount;

        // Stir the schedule with the S-box.
        for (int pass = 0; pass < 7; pass++)
        {
            for (int i = 1; i <= 39; i++)
            {
                uint mixed = schedule[i + 7] + AftCipherTables.MarsSBox[(int)schedule[i + 7 - 1] & 0x1FF];
                schedule[i + 7] = LRot32(mixed, 9);
            }
            uint fout = schedule[7] + AftCipherTables.MarsSBox[(int)schedule[46] & 0x1FF];
            schedule[7] = LRot32(fout, 9);
        }

        // Fill key data.
        for (int i = 0; i < 40; i++)
            _keyData[(7 * i) % 40] = schedule[i + 7];

        // Strengthen the multiplication key words.
        for (int i = 5; i < 37; i += 2)
        {
            uint sWord = AftCipherTables.MarsSBox[265 + ((int)_keyData[i] & 3)];
            int rotAmount = (int)_keyData[i + 3] & 31;
            uint keyWord = _keyData[i] | 3;
            uint mask = GenMask(keyWord);
            _keyData[i] = keyWord ^ (LRot32(sWord, rotAmount) & mask);
        }
    }

    /// <summary>MARS mask generation helper.</summary>
    private static uint GenMask(uint x)
    {
        uint t = x & (x >> 1);
        t &= t >> 2; t &= t >> 4; t &= t >> 1 & t >> 2;
        uint t1 = t;
        uint x2 = ~x;
        t = x2 & (x2 >> 1);
        t &= t >> 2; t &= t >> 4; t &= t >> 1 & t >> 2;
        t |= t1;
        t1 = t << 1 | t << 2 | t << 3 | t << 4 | t << 5 | t << 6 | t << 7 | t << 8;
        t1 = (t1 | t | t << 9) & (x2 ^ x << 1) & (x2 ^ x >> 1);
        return t1 & 0xFFFFFFFC;
    }

    public void EncryptBlock(ReadOnlySpan<byte> input, Span<byte> output)
    {
        uint[] ek = _keyData;
        uint[] B = AftCipherTables.MarsSBox;
        Span<uint> A = stackalloc uint[4];
        for (int i = 0; i < 4; i++) A[i] = BinaryPrimitives.ReadUInt32LittleEndian(input[(4*i)..]);
        // Key words 0 to 3 are added before mixing, and key words 36 to 39 are subtracted at the
        // end.
        A[0] += ek[0]; A[1] += ek[1]; A[2] += ek[2]; A[3] += ek[3];

        // Forward mixing.
        A[1] ^= B[A[0] & 0xFF]; A[1] += B[((A[0] >>> 8) & 0xFF) + 0x100];
        A[2] += B[(A[0] >>> 16) & 0xFF]; A[3] ^= B[((A[0] >>> 24) & 0xFF) + 0x100];
        A[0] = RRot32(A[0], 24); A[0] += A[3];
        A[2] ^= B[A[1] & 0xFF]; A[2] += B[((A[1] >>> 8) & 0xFF) + 0x100];
        A[3] += B[(A[1] >>> 16) & 0xFF]; A[0] ^= B[((A[1] >>> 24) & 0xFF) + 0x100];
        A[1] = RRot32(A[1], 24); A[1] += A[2];
        A[3] ^= B[A[2] & 0xFF]; A[3] += B[((A[2] >>> 8) & 0xFF) + 0x100];
        A[0] += B[(A[2] >>> 16) & 0xFF]; A[1] ^= B[((A[2] >>> 24) & 0xFF) + 0x100];
        A[2] = RRot32(A[2], 24);
        A[0] ^= B[A[3] & 0xFF]; A[0] += B[((A[3] >>> 8) & 0xFF) + 0x100];
        A[1] += B[(A[3] >>> 16) & 0xFF]; A[2] ^= B[((A[3] >>> 24) & 0xFF) + 0x100];
        A[3] = RRot32(A[3], 24);
        A[1] ^= B[A[0] & 0xFF]; A[1] += B[((A[0] >>> 8) & 0xFF) + 0x100];
        A[2] += B[(A[0] >>> 16) & 0xFF]; A[3] ^= B[((A[0] >>> 24) & 0xFF) + 0x100];
        A[0] = RRot32(A[0], 24); A[0] += A[3];
        A[2] ^= B[A[1] & 0xFF]; A[2] += B[((A[1] >>> 8) & 0xFF) + 0x100];
        A[3] += B[(A[1] >>> 16) & 0xFF]; A[0] ^= B[((A[1] >>> 24) & 0xFF) + 0x100];
        A[1] = RRot32(A[1], 24); A[1] += A[2];
        A[3] ^= B[A[2] & 0xFF]; A[3] += B[((A[2] >>> 8) & 0xFF) + 0x100];
        A[0] += B[(A[2] >>> 16) & 0xFF]; A[1] ^= B[((A[2] >>> 24) & 0xFF) + 0x100];
        A[2] = RRot32(A[2], 24);
        A[0] ^= B[A[3] & 0xFF]; A[0] += B[((A[3] >>> 8) & 0xFF) + 0x100];
        A[1] += B[(A[3] >>> 16) & 0xFF]; A[2] ^= B[((A[3] >>> 24) & 0xFF) + 0x100];
        A[3] = RRot32(A[3], 24);

        // Keyed core.
        for (int i = 0; i < 16; i++)
        {
            // Round i takes word i % 4 and uses key words 4+2i (added) and 5+2i (multiplied). The
            // rotation counts come from the low five bits of Tm. From round 8 on, the targets of
            // Tl and Tm are swapped.
            int j = i % 4;
            uint Tx = A[j] + ek[4 + 2 * i];
            uint Tm = LRot32(A[j], 13) * ek[5 + 2 * i];
            uint Tl = B[Tx & 0x1FF];
            Tm = LRot32(Tm, 5); int k = (int)(Tm & 0x1F);
            Tx = LRot32(Tx, k); Tl ^= Tm;
            Tm = LRot32(Tm, 5); Tl ^= Tm;
            k = (int)(Tm & 0x1F); Tl = LRot32(Tl, k);
            A[j] = LRot32(A[j], 13);
            if (i < 8) { A[(j+1)%4] += Tl; A[(j+2)%4] += Tx; A[(j+3)%4] ^= Tm; }
            else        { A[(j+3)%4] += Tl; A[(j+2)%4] += Tx; A[(j+1)%4] ^= Tm; }
        }
        // Backward mixing.
        for (int i = 0; i < 2; i++)
        {
            A[1] ^= B[(A[0] & 0xFF) + 0x100]; A[2] -= B[(A[0] >>> 24) & 0xFF]; A[3] -= B[((A[0] >>> 16) & 0xFF) + 0x100]; A[3] ^= B[(A[0] >>> 8) & 0xFF]; A[0] = LRot32(A[0], 24);
            A[2] ^= B[(A[1] & 0xFF) + 0x100]; A[3] -= B[(A[1] >>> 24) & 0xFF]; A[0] -= B[((A[1] >>> 16) & 0xFF) + 0x100]; A[0] ^= B[(A[1] >>> 8) & 0xFF]; A[1] = LRot32(A[1], 24); A[2] -= A[1];
            A[3] ^= B[(A[2] & 0xFF) + 0x100]; A[0] -= B[(A[2] >>> 24) & 0xFF]; A[1] -= B[((A[2] >>> 16) & 0xFF) + 0x100]; A[1] ^= B[(A[2] >>> 8) & 0xFF]; A[2] = LRot32(A[2], 24); A[3] -= A[0];
            A[0] ^= B[(A[3] & 0xFF) + 0x100]; A[1] -= B[(A[3] >>> 24) & 0xFF]; A[2] -= B[((A[3] >>> 16) & 0xFF) + 0x100]; A[2] ^= B[(A[3] >>> 8) & 0xFF]; A[3] = LRot32(A[3], 24);
        }
        // Subtract the final key words.
        A[0] -= ek[36]; A[1] -= ek[37]; A[2] -= ek[38]; A[3] -= ek[39];
        for (int i = 0; i < 4; i++) BinaryPrimitives.WriteUInt32LittleEndian(output[(4*i)..], A[i]);
    }

    /// <summary>
    /// Filled only by SetKey; EncryptBlock reads it and never changes it.
    /// </summary>
    private readonly uint[] _keyData = new uint[40];

    private static uint LRot32(uint x, int c) => (x << c) | (x >> (32 - c));
    private static uint RRot32(uint x, int c) => (x >> c) | (x << (32 - c));
}
