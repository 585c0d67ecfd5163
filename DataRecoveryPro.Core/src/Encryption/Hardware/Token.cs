using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace DataRecoveryPro.Core.Encryption.Hardware;

/// <summary>
/// One TCG token. Integers, UIDs and method calls are atoms; names and lists
/// are control tokens. See TCG Core Specification, section 3.2.2.
/// </summary>
internal readonly record struct Token(byte Control, ulong Value, byte[]? Data)
{
    public const byte StartList = 0xF0;
    public const byte EndList = 0xF1;
    public const byte StartName = 0xF2;
    public const byte EndName = 0xF3;
    public const byte Call = 0xF8;
    public const byte EndOfData = 0xF9;
    public const byte EndOfSession = 0xFA;
    public const byte Empty = 0xFF;

    public bool IsControl(byte control) => Control == control;

    /// <summary>An any-length unsigned integer as one big-endian number.</summary>
    public ulong AsUInt => Control == 0 && Data is null ? Value : ulong.MaxValue;

    /// <summary>An 8-byte byte sequence as one big-endian number (UIDs and method numbers).</summary>
    public ulong AsUid => Data is { Length: 8 } bytes ? BinaryPrimitives.ReadUInt64BigEndian(bytes) : 0;

    /// <summary>
    /// The token stream of a payload. Returns null when the stream is malformed,
    /// so a badly-behaved drive can never make the parser read past the data.
    /// </summary>
    public static List<Token>? Read(ReadOnlySpan<byte> s)
    {
        var tokens = new List<Token>();
        for (int i = 0; i < s.Length;)
        {
            byte first = s[i];

            // Bit 6, the sign bit of a tiny atom, is ignored here, so signed tiny atoms read as
            // values from 0 to 63.
            if (first < 0x80)
            {   // tiny atom: 0 .. 63, the value is in the low six bits
                tokens.Add(new Token(0, (ulong)(first & 0x3F), null));
                i += 1;
                continue;
            }

            bool isData;
            int valueBits, headerLength, dataLength;
            if (first < 0xC0)
            {   // short atom: 0 .. 15 bytes
                isData = (first & 0x20) != 0;
                valueBits = first & 0x0F;
                headerLength = 1;
            }
            else if (first < 0xE0)
            {   // medium atom: up to 2047 bytes
                if (i + 1 >= s.Length) return null;
                isData = (first & 0x10) != 0;
                valueBits = ((first & 0x07) << 8) | s[i + 1];
                headerLength = 2;
            }
            else if (first < 0xF0)
            {   // long atom: up to 2^24-1 bytes
                if (i + 3 >= s.Length) return null;
                isData = (first & 0x02) != 0;
                valueBits = (s[i + 1] << 16) | (s[i + 2] << 8) | s[i + 3];
                headerLength = 4;
            }
            else
            {   // control token
                // Empty tokens are padding and are dropped, so indexes into the list skip them.
                if (first != Empty) tokens.Add(new Token(first, 0, null));
                i += 1;
                continue;
            }

            dataLength = valueBits;
            // Each length is checked against the data left before slicing. A length that claims to
            // run past the end makes the whole stream null, and no partial list is returned.
            if (i + headerLength + dataLength > s.Length) return null;

            var data = s.Slice(i + headerLength, dataLength);
            if (isData)
            {
                tokens.Add(new Token(0, 0, data.ToArray()));
            }
            else
            {   // only the first eight bytes of an integer are read
                ulong value = 0;
                // A longer integer keeps only its first eight bytes, which are the most
                // significant, so values over 8 bytes lose their low part.
                var low = data[..Math.Min(8, data.Length)];
                foreach (byte b in low)
                    value = (value << 8) | b;
                tokens.Add(new Token(0, value, null));
            }
            i += headerLength + dataLength;
        }
        return tokens;
    }
}

/// <summary>A writer for a TCG token stream, one token or atom at a time.</summary>
internal sealed class TokenWriter
{
    private readonly List<byte> _bytes = new();

    public TokenWriter Control(byte token) { _bytes.Add(token); return this; }
    public TokenWriter StartList() => Control(Token.StartList);
    public TokenWriter EndList() => Control(Token.EndList);
    public TokenWriter StartName() => Control(Token.StartName);
    public TokenWriter EndName() => Control(Token.EndName);
    public TokenWriter EndOfData() => Control(Token.EndOfData);

    /// <summary>An unsigned integer in the smallest atom that fits it.</summary>
    public TokenWriter UInt(ulong value)
    {
        if (value < 64)
        {   // tiny atom
            _bytes.Add((byte)value);
            return this;
        }

        int width = 8;
        // This finds the width with no leading zero bytes. For 300 (0x012C) the width is 2, giving
        // 82 01 2C.
        while (width > 1 && value >> ((width - 1) * 8) == 0)
            width--;

        _bytes.Add((byte)(0x80 | width));                      // short atom, unsigned integer
        for (int i = width - 1; i >= 0; i--)
            _bytes.Add((byte)(value >> (i * 8)));
        return this;
    }

    /// <summary>A byte sequence with a short, medium or long atom header.</summary>
    public TokenWriter Bytes(ReadOnlySpan<byte> data)
    {
        // The headers hold lengths up to 15, 2047 and 2^24-1. Larger data would not fit in the
        // long atom's three length bytes.
        if (data.Length < 16)
            _bytes.Add((byte)(0xA0 | data.Length));            // short atom, byte sequence
        else if (data.Length < 2048)
        {
            _bytes.Add((byte)(0xD0 | (data.Length >> 8)));     // medium atom
            _bytes.Add((byte)data.Length);
        }
        else
        {
            _bytes.Add(0xE2);                                  // long atom
            _bytes.Add((byte)(data.Length >> 16));
            _bytes.Add((byte)(data.Length >> 8));
            _bytes.Add((byte)data.Length);
        }
        _bytes.AddRange(data.ToArray());
        return this;
    }

    /// <summary>An 8-byte unique identifier.</summary>
    public TokenWriter Uid(ulong uid)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(buffer, uid);
        // A UID is always 8 bytes, so it always gets a short atom header, A8.
        return Bytes(buffer);
    }

    /// <summary>Method call on (invoking, method): call, then the two UIDs.</summary>
    public TokenWriter Call(ulong invoking, ulong method)
        => Control(Token.Call).Uid(invoking).Uid(method);

    /// <summary>Sets one column of the invoked object: startList startName 1 startList startName &lt;column&gt; &lt;value&gt; endName endList endName endList.</summary>
    public TokenWriter SetColumn(uint column, ulong value)
        => StartList().StartName().UInt(1).StartList().StartName().UInt(column).UInt(value).EndName().EndList().EndName().EndList();

    /// <summary>The status list every method call ends with.</summary>
    public TokenWriter Status(ulong status = 0)
        => StartList().UInt(status).UInt(0).UInt(0).EndList();

    public byte[] ToArray() => _bytes.ToArray();
}
