/*
 * Encrypts and decrypts 16-byte blocks in place with the Serpent cipher. The constructor first
 * turns a 16, 24 or 32-byte key into 33 four-word round keys, all held in one array. EncryptBlocks
 * runs each block through 32 rounds, each made of a key mix (Mix), a bit-sliced S-box (S0 to S7)
 * and the linear transform (Lt), with a final key mix in place of the last transform.
 * DecryptBlocks runs the same keys backwards with LtInverse and SI7 down to SI0. Both methods only
 * read the key array, and both throw ObjectDisposedException once Dispose has zeroed it.
 */
namespace DataRecoveryPro.Core.Encryption.Crypto;

/// <summary>
/// Serpent block cipher: 128-bit block, 32 rounds of bit-sliced S-boxes and a
/// linear transform, applied in place to whole 16-byte blocks.
/// </summary>
public sealed class SerpentCipher : IBlockCipher, IDisposable
{
    /// <summary>
    /// The golden-ratio constant mixed into every prekey word of the key schedule.
    /// </summary>
    private const uint Phi = 0x9E3779B9u;

    /// <summary>
    /// Holds 140 words. During the constructor it holds the padded key and the prekeys. Afterwards
    /// words 0..131 are the 33 round keys, four words per round, which Mix reads at index 4 ×
    /// round, and words 132..139 are zero.
    /// </summary>
    private readonly uint[] _k = new uint[140];
    /// <summary>
    /// Set once by Dispose and checked at the start of EncryptBlocks and DecryptBlocks.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Runs the key schedule: the key padded to 256 bits, expanded into 132 prekey words, and
    /// each group of four passed through S-box (3 - i) mod 8 to give round key i.
    /// </summary>
    public SerpentCipher(byte[] key)
    {
        // Any other length throws before _k is written.
        if (key.Length is not (16 or 24 or 32))
            throw new ArgumentException("A Serpent key is 16, 24 or 32 bytes.", nameof(key));

        // Words 0..7 hold the padded key; words 8..139 the prekeys w0..w131.
        var w = _k;
        // Copies the key as 4, 6 or 8 little-endian words; the other words of 0..7 keep the fresh
        // array's zero.
        for (int i = 0; i < key.Length / 4; i++)
            w[i] = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(key.AsSpan(4 * i));
        // A short key is padded with a single 1 bit after its last bit.
        if (key.Length < 32) w[key.Length / 4] = 1;
        // Prekey w(i-8) XORs the words at distances 8, 5, 3 and 1, Phi and its own prekey index,
        // then rotates left by 11. For i = 8 that is w[0] ^ w[3] ^ w[5] ^ w[7] ^ Phi ^ 0, rotated.
        // With a 16-byte key, w[4] = 1 and w[5..7] = 0 feed into these first prekeys.
        for (int i = 8; i < 140; i++)
            w[i] = System.Numerics.BitOperations.RotateLeft(w[i - 8] ^ w[i - 5] ^ w[i - 3] ^ w[i - 1] ^ Phi ^ (uint)(i - 8), 11);

        // Round key i overwrites words 4i..4i+3, which lie below the prekeys still to be read.
        for (int i = 0; i < 33; i++)
        {
            // Reads all four prekeys of the group into locals before any write, so the S-box works
            // on copies.
            uint x0 = w[8 + 4 * i], x1 = w[9 + 4 * i], x2 = w[10 + 4 * i], x3 = w[11 + 4 * i];
            // (35 - i) % 8 equals (3 - i) mod 8 but stays non-negative, since C# % keeps the sign
            // of a negative left operand. For example, i = 0 picks S3, i = 3 picks S0, i = 4 picks
            // S7, and i = 32 picks S3 again.
            ApplySBox((35 - i) % 8, ref x0, ref x1, ref x2, ref x3);
            // Writing to words 4i..4i+3 never overwrites an unread prekey, because the next group
            // read starts at word 4i + 12.
            w[4 * i] = x0; w[4 * i + 1] = x1; w[4 * i + 2] = x2; w[4 * i + 3] = x3;
        }
        // Words 132..139 held prekeys w124..w131, which were last read for round keys 31 and 32.
        // Clearing them leaves only round keys in the array.
        Array.Clear(w, 132, 8);
    }

    public string Name => "Serpent";

    /// <summary>
    /// Transforms data in place, one 16-byte block at a time, with no chaining between blocks. An
    /// empty span passes the length check and returns unchanged.
    /// </summary>
    public void EncryptBlocks(Span<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A partial block is rejected before any byte is changed.
        if (data.Length % 16 != 0)
            throw new ArgumentException("Serpent works on whole 16-byte blocks.", nameof(data));

        var k = _k;
        for (int off = 0; off < data.Length; off += 16)
        {
            var block = data.Slice(off, 16);
            // Loads the block as four little-endian words x0..x3, the same byte order the
            // write-back below uses.
            uint x0 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block);
            uint x1 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block[4..]);
            uint x2 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block[8..]);
            uint x3 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block[12..]);

            // Runs four passes of eight rounds. Round r + j mixes round key r + j, applies S-box
            // j, then the linear transform, so the S-box index always equals the round number mod
            // 8.
            for (int r = 0; r < 32; r += 8)
            {
                Mix(k, r, ref x0, ref x1, ref x2, ref x3); S0(ref x0, ref x1, ref x2, ref x3); Lt(ref x0, ref x1, ref x2, ref x3);
                Mix(k, r + 1, ref x0, ref x1, ref x2, ref x3); S1(ref x0, ref x1, ref x2, ref x3); Lt(ref x0, ref x1, ref x2, ref x3);
                Mix(k, r + 2, ref x0, ref x1, ref x2, ref x3); S2(ref x0, ref x1, ref x2, ref x3); Lt(ref x0, ref x1, ref x2, ref x3);
                Mix(k, r + 3, ref x0, ref x1, ref x2, ref x3); S3(ref x0, ref x1, ref x2, ref x3); Lt(ref x0, ref x1, ref x2, ref x3);
                Mix(k, r + 4, ref x0, ref x1, ref x2, ref x3); S4(ref x0, ref x1, ref x2, ref x3); Lt(ref x0, ref x1, ref x2, ref x3);
                Mix(k, r + 5, ref x0, ref x1, ref x2, ref x3); S5(ref x0, ref x1, ref x2, ref x3); Lt(ref x0, ref x1, ref x2, ref x3);
                Mix(k, r + 6, ref x0, ref x1, ref x2, ref x3); S6(ref x0, ref x1, ref x2, ref x3); Lt(ref x0, ref x1, ref x2, ref x3);
                Mix(k, r + 7, ref x0, ref x1, ref x2, ref x3); S7(ref x0, ref x1, ref x2, ref x3);
                // Rounds 7, 15 and 23 end with the linear transform. Round 31 instead XORs round
                // key 32, so encryption uses all 33 round keys and no Lt follows the last S-box.
                if (r < 24) Lt(ref x0, ref x1, ref x2, ref x3);
                else Mix(k, 32, ref x0, ref x1, ref x2, ref x3);
            }

            // Stores the state back over the same 16 bytes, replacing the input block.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(block, x0);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(block[4..], x1);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(block[8..], x2);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(block[12..], x3);
        }
    }

    /// <summary>
    /// Undoes EncryptBlocks step by step, under the same in-place, whole-block and disposed rules.
    /// </summary>
    public void DecryptBlocks(Span<byte> data)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (data.Length % 16 != 0)
            throw new ArgumentException("Serpent works on whole 16-byte blocks.", nameof(data));

        var k = _k;
        for (int off = 0; off < data.Length; off += 16)
        {
            var block = data.Slice(off, 16);
            uint x0 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block);
            uint x1 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block[4..]);
            uint x2 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block[8..]);
            uint x3 = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(block[12..]);

            // Walks the passes from r = 24 down to 0, and inside each pass from round r + 7 down
            // to r, so each step undoes its encryption counterpart in reverse order.
            for (int r = 24; r >= 0; r -= 8)
            {
                // Round key 32 is removed only at the very start. Every later pass begins by
                // undoing the Lt that followed round r + 7 in encryption; for example, r = 16
                // undoes the transform after round 23.
                if (r == 24) Mix(k, 32, ref x0, ref x1, ref x2, ref x3);
                else LtInverse(ref x0, ref x1, ref x2, ref x3);
                // Each round is undone as inverse S-box, then its round key. XOR with the same key
                // cancels itself, so Mix serves both directions.
                SI7(ref x0, ref x1, ref x2, ref x3); Mix(k, r + 7, ref x0, ref x1, ref x2, ref x3);
                LtInverse(ref x0, ref x1, ref x2, ref x3); SI6(ref x0, ref x1, ref x2, ref x3); Mix(k, r + 6, ref x0, ref x1, ref x2, ref x3);
                LtInverse(ref x0, ref x1, ref x2, ref x3); SI5(ref x0, ref x1, ref x2, ref x3); Mix(k, r + 5, ref x0, ref x1, ref x2, ref x3);
                LtInverse(ref x0, ref x1, ref x2, ref x3); SI4(ref x0, ref x1, ref x2, ref x3); Mix(k, r + 4, ref x0, ref x1, ref x2, ref x3);
                LtInverse(ref x0, ref x1, ref x2, ref x3); SI3(ref x0, ref x1, ref x2, ref x3); Mix(k, r + 3, ref x0, ref x1, ref x2, ref x3);
                LtInverse(ref x0, ref x1, ref x2, ref x3); SI2(ref x0, ref x1, ref x2, ref x3); Mix(k, r + 2, ref x0, ref x1, ref x2, ref x3);
                LtInverse(ref x0, ref x1, ref x2, ref x3); SI1(ref x0, ref x1, ref x2, ref x3); Mix(k, r + 1, ref x0, ref x1, ref x2, ref x3);
                // The pass ends on Mix(k, r) with no trailing LtInverse. The next pass opens with
                // the LtInverse for the transform that followed round r - 1, and at r = 0
                // decryption ends with round key 0 removed.
                LtInverse(ref x0, ref x1, ref x2, ref x3); SI0(ref x0, ref x1, ref x2, ref x3); Mix(k, r, ref x0, ref x1, ref x2, ref x3);
            }

            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(block, x0);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(block[4..], x1);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(block[8..], x2);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(block[12..], x3);
        }
    }

    /// <summary>
    /// Zeroes every round-key byte through a byte view of _k before marking the object disposed; a
    /// second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(_k.AsSpan()));
        _disposed = true;
    }

    // ----- primitives (operate on a uint[] key schedule) -----

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void Mix(uint[] k, int round, ref uint x0, ref uint x1, ref uint x2, ref uint x3)
    {
        // Round keys are stored four words per round, so round 32 reads k[128..131], the last
        // round-key words.
        int b = round * 4;
        x0 ^= k[b]; x1 ^= k[b + 1]; x2 ^= k[b + 2]; x3 ^= k[b + 3];
    }

    /// <summary>
    /// The two plain left shifts (x0 &lt;&lt; 3 and x1 &lt;&lt; 7) drop high bits, so those terms
    /// are not rotations. LtInverse must repeat these exact steps in reverse.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void Lt(ref uint x0, ref uint x1, ref uint x2, ref uint x3)
    {
        x0 = System.Numerics.BitOperations.RotateLeft(x0, 13);
        x2 = System.Numerics.BitOperations.RotateLeft(x2, 3);
        // Each XOR step only adds terms from words that the step leaves unchanged, which lets
        // LtInverse cancel it by applying the same XOR again.
        x1 ^= x0 ^ x2;
        x3 ^= x2 ^ (x0 << 3);
        x1 = System.Numerics.BitOperations.RotateLeft(x1, 1);
        x3 = System.Numerics.BitOperations.RotateLeft(x3, 7);
        x0 ^= x1 ^ x3;
        x2 ^= x3 ^ (x1 << 7);
        x0 = System.Numerics.BitOperations.RotateLeft(x0, 5);
        x2 = System.Numerics.BitOperations.RotateLeft(x2, 22);
    }

    /// <summary>
    /// Runs Lt's ten steps in reverse order, each rotation turned right by the same count. When
    /// each XOR runs, its operand words already hold the values Lt used, so the XOR cancels.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void LtInverse(ref uint x0, ref uint x1, ref uint x2, ref uint x3)
    {
        x2 = System.Numerics.BitOperations.RotateRight(x2, 22);
        x0 = System.Numerics.BitOperations.RotateRight(x0, 5);
        // x1 and x3 are still in the rotated form that Lt's last XORs read, so x2 and x0 are
        // restored before those two are rotated back.
        x2 ^= x3 ^ (x1 << 7);
        x0 ^= x1 ^ x3;
        x3 = System.Numerics.BitOperations.RotateRight(x3, 7);
        x1 = System.Numerics.BitOperations.RotateRight(x1, 1);
        // x3 is rotated back before this XOR because Lt applied the XOR first and the rotation
        // second.
        x3 ^= x2 ^ (x0 << 3);
        x1 ^= x0 ^ x2;
        x2 = System.Numerics.BitOperations.RotateRight(x2, 3);
        x0 = System.Numerics.BitOperations.RotateRight(x0, 13);
    }

    // The eight Serpent S-boxes (bit-sliced truth tables), unrolled so the
    // four-word state stays in locals and avoids per-bit loops.
    private static void ApplySBox(int box, ref uint x0, ref uint x1, ref uint x2, ref uint x3)
    {
        // Only the key schedule calls this. Its box argument comes from (35 - i) % 8, so it is
        // always 0..7, and default handles box 7.
        switch (box)
        {
            case 0: S0(ref x0, ref x1, ref x2, ref x3); break;
            case 1: S1(ref x0, ref x1, ref x2, ref x3); break;
            case 2: S2(ref x0, ref x1, ref x2, ref x3); break;
            case 3: S3(ref x0, ref x1, ref x2, ref x3); break;
            case 4: S4(ref x0, ref x1, ref x2, ref x3); break;
            case 5: S5(ref x0, ref x1, ref x2, ref x3); break;
            case 6: S6(ref x0, ref x1, ref x2, ref x3); break;
            default: S7(ref x0, ref x1, ref x2, ref x3); break;
        }
    }

    /// <summary>
    /// Each S-box and inverse copies its inputs to a..d and builds AND terms t of two or three
    /// inputs. Each output is then the XOR of single inputs and those terms, and a leading ~ adds
    /// the constant 1. All outputs come from the copies, so assigning x0 first does not change what
    /// x1..x3 read.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void S0(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&c,t5=b&d,t6=t1&c,t7=t2&d,t8=t4&d; x0 = ~(a ^ t1 ^ c ^ t2 ^ t4 ^ t6 ^ d ^ t7 ^ t8); x1 = ~(a ^ t2 ^ t4 ^ t6 ^ t5 ^ t7 ^ t8); x2 = b ^ t1 ^ t2 ^ t6 ^ d ^ t5 ^ t8; x3 = a ^ b ^ c ^ d ^ t3; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void S1(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&c,t5=b&d,t6=c&d,t7=t1&d,t8=t2&d,t9=t4&d; x0 = ~(a ^ b ^ t4 ^ t3 ^ t6 ^ t8 ^ t9); x1 = ~(a ^ t1 ^ c ^ t2 ^ d ^ t5 ^ t7 ^ t8 ^ t9); x2 = ~(b ^ t1 ^ c ^ d); x3 = ~(b ^ t2 ^ d ^ t3 ^ t7 ^ t8 ^ t9); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void S2(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t13=a& b,t1=a&c,t2=a&d,t3=b&c,t4=b&d,t5=c&d,t6=t13&c,t7=t13&d,t8=t1&d; x0 = b ^ c ^ t1 ^ d; x1 = a ^ b ^ c ^ t3 ^ t6 ^ t2 ^ t7 ^ t5 ^ t8; x2 = a ^ b ^ t3 ^ d ^ t4 ^ t7 ^ t5 ^ t8; x3 = ~(a ^ b ^ c ^ t6 ^ t4); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void S3(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&c,t5=b&d,t6=c&d,t7=t1&c,t8=t1&d,t9=t2&d,t10=t4&d; x0 = a ^ b ^ t4 ^ d ^ t3 ^ t6 ^ t9 ^ t10; x1 = a ^ b ^ t2 ^ t3 ^ t8 ^ t6 ^ t9; x2 = a ^ t1 ^ c ^ t7 ^ d ^ t5 ^ t8; x3 = a ^ b ^ t1 ^ c ^ t2 ^ t7 ^ d ^ t6 ^ t9; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void S4(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&c,t5=b&d,t6=c&d,t7=t1&c,t8=t1&d,t9=t2&d,t10=t4&d; x0 = ~(b ^ t1 ^ c ^ d ^ t3 ^ t5); x1 = a ^ t2 ^ t4 ^ d ^ t5 ^ t6 ^ t9 ^ t10; x2 = a ^ t1 ^ c ^ t4 ^ t7 ^ t5 ^ t8 ^ t6 ^ t10; x3 = a ^ b ^ c ^ t4 ^ t3 ^ t5 ^ t8; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void S5(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t9=b&c,t4=b&d,t5=c&d,t6=t1&c,t7=t1&d,t8=t2&d,t10=t9&d; x0 = ~(b ^ t1 ^ c ^ d ^ t3 ^ t4); x1 = ~(a ^ t1 ^ c ^ d ^ t4 ^ t7 ^ t5); x2 = ~(b ^ t2 ^ d ^ t7 ^ t5 ^ t8 ^ t10); x3 = ~(a ^ b ^ c ^ t6 ^ d ^ t3 ^ t8); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void S6(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&c,t5=b&d,t6=c&d,t7=t1&c,t8=t1&d,t9=t4&d; x0 = ~(a ^ b ^ c ^ t2 ^ t4 ^ t7 ^ d ^ t8 ^ t9); x1 = ~(b ^ c ^ t3); x2 = ~(a ^ t1 ^ c ^ t4 ^ t7 ^ t5 ^ t8 ^ t6 ^ t9); x3 = b ^ t1 ^ c ^ t2 ^ t7 ^ d ^ t6 ^ t9; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void S7(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&c,t5=b&d,t6=c&d,t7=t1&c,t8=t1&d,t9=t2&d,t10=t4&d; x0 = ~(t1 ^ c ^ t3 ^ t5 ^ t6 ^ t9 ^ t10); x1 = b ^ t1 ^ c ^ t2 ^ t4 ^ d ^ t3 ^ t8 ^ t9; x2 = a ^ b ^ c ^ t7 ^ d ^ t3 ^ t5 ^ t8 ^ t10; x3 = a ^ b ^ c ^ t2 ^ t7 ^ t3; }
    /// <summary>
    /// SI0 to SI7 have the same form. DecryptBlocks pairs SI j with round j mod 8, so SI j has to
    /// invert S j for decryption to restore the plaintext.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void SI0(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&c,t5=b&d,t6=c&d,t7=t1&d,t8=t2&d,t9=t4&d; x0 = ~(t1 ^ c ^ t4 ^ t3 ^ t5 ^ t7 ^ t6 ^ t8 ^ t9); x1 = a ^ b ^ c ^ t2 ^ t5 ^ t8 ^ t9; x2 = ~(a ^ b ^ t1 ^ c ^ d); x3 = ~(a ^ t4 ^ d ^ t7 ^ t6 ^ t8 ^ t9); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void SI1(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&c,t5=b&d,t6=t1&c,t7=t2&d,t8=t4&d; x0 = ~(a ^ b ^ t1 ^ t6 ^ t5 ^ t7 ^ t8); x1 = b ^ c ^ t6 ^ d ^ t3 ^ t5 ^ t7 ^ t8; x2 = ~(a ^ b ^ t2 ^ t4 ^ t6 ^ d ^ t7); x3 = a ^ c ^ d ^ t5; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void SI2(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t9=a&c,t2=a&d,t3=b&c,t4=b&d,t5=c&d,t6=t1&c,t7=t1&d,t8=t9&d; x0 = a ^ b ^ c ^ t3 ^ t4; x1 = b ^ t1 ^ c ^ t2 ^ t7 ^ t5 ^ t8; x2 = ~(a ^ t1 ^ c ^ d ^ t2 ^ t4 ^ t7 ^ t8); x3 = ~(t1 ^ t3 ^ t6 ^ d ^ t8); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void SI3(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t9=b&c,t4=b&d,t5=c&d,t6=t1&c,t7=t1&d,t8=t2&d,t10=t9&d; x0 = a ^ c ^ t9 ^ d ^ t3 ^ t4 ^ t10; x1 = b ^ c ^ t9 ^ t6 ^ d ^ t3 ^ t8 ^ t10; x2 = t1 ^ t2 ^ t9 ^ t3 ^ t5 ^ t7 ^ t4 ^ t8; x3 = a ^ b ^ c ^ t2 ^ t6 ^ t3 ^ t7 ^ t5; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void SI4(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&d,t5=c&d,t6=t1&c,t7=t1&d,t8=t2&d; x0 = ~(a ^ b ^ c ^ d ^ t3 ^ t7 ^ t5 ^ t8); x1 = t1 ^ c ^ t2 ^ d ^ t3 ^ t8; x2 = ~(a ^ b ^ t1 ^ c ^ t2 ^ t6 ^ d ^ t4 ^ t7); x3 = b ^ t1 ^ c ^ t3 ^ t7 ^ t5; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void SI5(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&c,t5=b&d,t6=t1&c,t7=t1&d,t8=t2&d; x0 = a ^ t4 ^ d ^ t7; x1 = a ^ b ^ t2 ^ t4 ^ t6 ^ d ^ t3 ^ t7; x2 = a ^ t1 ^ c ^ t5 ^ t7 ^ t8; x3 = ~(b ^ t1 ^ c ^ t6 ^ t3); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void SI6(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&c,t5=b&d,t6=c&d,t7=t1&c,t8=t1&d,t9=t4&d; x0 = ~(a ^ t1 ^ t2 ^ t4 ^ t7 ^ d ^ t8 ^ t9); x1 = ~(b ^ c ^ t2 ^ d); x2 = ~(a ^ b ^ t4 ^ t5 ^ t8 ^ t6 ^ t9); x3 = ~(b ^ t1 ^ c ^ t4 ^ t7 ^ d ^ t3 ^ t8 ^ t6 ^ t9); }
    /// <summary>
    /// SI7 is the first inverse in each decryption pass, run right after the key mix or LtInverse.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static void SI7(ref uint x0, ref uint x1, ref uint x2, ref uint x3) { uint a = x0, b = x1, c = x2, d = x3; uint t1=a& b,t2=a&c,t3=a&d,t4=b&c,t5=b&d,t6=c&d,t7=t1&c,t8=t1&d,t9=t2&d,t10=t4&d; x0 = ~(a ^ b ^ t4 ^ t5 ^ t8 ^ t6 ^ t10); x1 = ~(a ^ c ^ t4 ^ d ^ t3 ^ t5 ^ t9 ^ t10); x2 = b ^ t2 ^ d ^ t8 ^ t6 ^ t9; x3 = t1 ^ c ^ t7 ^ t3 ^ t5 ^ t8; }
}
