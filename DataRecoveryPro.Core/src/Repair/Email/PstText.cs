using System.Buffers.Binary;
using System.Text;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>
/// Dekodowanie String8 wg codepage. Provider CodePages rejestrowany na starcie, bez niego .NET nie zna 12xx.
/// </summary>
internal static partial class PstText
{
    static PstText()
    {
        // This runs before any Decode call, so code pages such as 1252 are available.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static string Decode(byte[] data, int codepage) => EncodingOf(codepage).GetString(data);

    /// <summary>The encoding of a Windows code page; windows-1252 for one this machine does not have.</summary>
    public static Encoding EncodingOf(int codepage)
    {
        try
        {
            return codepage switch
            {
                1200 => Encoding.Unicode,
                65001 => Encoding.UTF8,
                > 0 => Encoding.GetEncoding(codepage),
                _ => Encoding.GetEncoding(1252),
            };
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            return Encoding.GetEncoding(1252);
        }
    }
}

/// <summary>
/// Property context [MS-PST] 2.3.3.3: BTH cbKey=2 cbEnt=6 z rekordem (PropId, PropType, HnidData).
/// Fixed do 4 bajtów wchodzi do HnidData bezpośrednio, reszta = HID → HN albo subnode.
/// </summary>
internal sealed class PstProperties
{
    private readonly Dictionary<ushort, PstValue> _values = new();

    /// <summary>Null jeśli heap nie jest PC albo BTH ma inną geometrię niż cbKey=2, cbEnt=6.</summary>
    public static PstProperties? Read(PstHeap? heap, Func<uint, byte[]?> subnode)
    {
        if (heap is null || heap.ClientSig != PstHeap.TypePc) return null;
        var recs = heap.BthRecords(heap.UserRoot, out int cbKey, out int cbEnt);
        if (recs is null || cbKey != 2 || cbEnt != 6) return null;
        var parsed = new Dictionary<ushort, PstValue>();
        var missing = 0;
        foreach (var (key, data) in recs)
        {
            ushort id = BinaryPrimitives.ReadUInt16LittleEndian(key);
            ushort type = BinaryPrimitives.ReadUInt16LittleEndian(data);
            uint hnid = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(2));
            int fixedSize = PstTypes.FixedSize(type);
            // Values up to 4 bytes sit inline in the HnidData; 8-byte fixed types do not fit and
            // go through Resolve like variable-length data.
            if (fixedSize is > 0 and <= 4)
                parsed[id] = new PstValue(type, data[2..(2 + fixedSize)]);
            else if (Resolve(heap, hnid, subnode) is { } blob)
                parsed[id] = new PstValue(type, blob);
            else
                missing++;
        }
        var r = new PstProperties();
        foreach (var kv in parsed) r._values[kv.Key] = kv.Value;
        r.Missing = missing;
        return r;
    }

    /// <summary>HNID: HID (hidType 0) vs subnode NID. MS-PST 2.2.2.6.</summary>
    public static byte[]? Resolve(PstHeap heap, uint hnid, Func<uint, byte[]?> subnode)
    {
        // HNID zero means empty data, not missing data, so it yields an empty array.
        if (hnid == 0) return [];
        return (hnid & 0x1F) != 0 ? subnode(hnid) : heap.Get(hnid);
    }

    public PstValue? this[ushort id] => _values.TryGetValue(id, out var v) ? v : null;
    public string? String(ushort id, int codepage = 1252) => this[id]?.AsString(codepage);
    public int? Int(ushort id) => this[id]?.AsInt32();
    public DateTime? Time(ushort id) => this[id]?.AsTime();
    /// <summary>PT_BINARY; null dla innego typu.</summary>
    public byte[]? Binary(ushort id) => this[id] is { Type: PstTypes.Binary } v ? v.Data : null;

    /// <summary>Liczba wpisów, dla których Resolve zwróciło null.</summary>
    public int Missing { get; private set; }
    public System.Collections.Generic.IReadOnlyDictionary<ushort, PstValue> Values => _values;
}
