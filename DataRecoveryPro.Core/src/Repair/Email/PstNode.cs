using System.Buffers.Binary;

namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>기본 NBT 노드 엔트리. [MS-PST] §2.2.2.2.1.2</summary>
internal readonly record struct PstNode(uint Nid, ulong BidData, ulong BidSub, uint NidParent)
{
    /// <summary>[MS-PST] §2.2.2.1 노드 타입 — NID 하위 5비트.</summary>
    public int Type => (int)(Nid & 0x1F);
}
