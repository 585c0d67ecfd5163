using System.Buffers;

namespace DataRecoveryPro.Core.Devices.Volumes;

/// <summary>
/// RAID-5/6 reassembly over the md parity layouts. A chunk whose member is unreadable is rebuilt
/// from P by XOR or, at RAID-6, from Q or from P and Q together over GF(2⁸).
/// </summary>
internal sealed class ParityReader : AssembledReader {
    private readonly ISectorReader[] _members;
    private readonly long _chunk;
    private readonly ParityLayout _layout;
    private readonly int _parityCount;

    public ParityReader(string label, IReadOnlyList<ISectorReader> members, long chunkBytes,
        ParityLayout layout, int parityCount, long length)
        : base(label, length, SectorSizeOf(members)) {
        if (parityCount is not (1 or 2)) throw new ArgumentOutOfRangeException(nameof(parityCount));
        if (members.Count < parityCount + 2) throw new ArgumentException("Too few members for the level.", nameof(members));
        if (chunkBytes <= 0) throw new ArgumentOutOfRangeException(nameof(chunkBytes));
        _members = members.ToArray();
        _chunk = chunkBytes;
        _layout = layout;
        _parityCount = parityCount;
    }

    /// <summary>
    /// A run never crosses a chunk boundary, so each ReadRun maps to exactly one member; at offset
    /// 5000 with 4096-byte chunks the run is 3192 bytes.
    /// </summary>
    protected override long RunLength(long offset) => _chunk - offset % _chunk;

    protected override bool ReadRun(long offset, Span<byte> destination) {
        long block = offset / _chunk;
        int dataPerStripe = _members.Length - _parityCount;
        long stripe = block / dataPerStripe;
        int dataIndex = (int)(block % dataPerStripe);
        var (member, p, q) = Map(stripe, dataIndex, _members.Length, _parityCount, _layout);
        // Each member holds one chunk per stripe, so stripe s of any member starts at s·chunk;
        // with 4 members, 1 parity and 64 KiB chunks, block 7 is stripe 2, data index 1, member
        // offset 128 KiB.
        long within = stripe * _chunk + offset % _chunk;
        if (ReadExact(_members[member], within, destination)) return true;
        return Rebuild(member, p, q, within, destination);
    }

    private bool Rebuild(int target, int p, int q, long memberOffset, Span<byte> destination) {
        int disks = _members.Length;
        var contents = new byte[disks][];
        int missing = -1;
        for (int i = 0; i < disks; i++) {
            if (i == target) continue;
            byte[] buffer = new byte[destination.Length];
            if (ReadExact(_members[i], memberOffset, buffer)) contents[i] = buffer;
            else if (i != p && i != q) {
                // Rebuild solves for at most two unknown data chunks, the target and one other, so
                // a second unreadable data member ends the attempt.
                if (missing >= 0) return false;  // two unreadable data disks: not repairable here
                missing = i;
            }
        }
        // Lost parity members are not counted as missing; only P and Q availability decides which
        // solve runs.
        bool haveP = contents[p] is not null;
        bool haveQ = q >= 0 && contents[q] is not null;

        // Only the target is lost and P survives: XOR of all other members.
        if (missing < 0 && haveP) {
            destination.Clear();
            // Q is left out because it is not part of the P sum; P itself is included, so the XOR
            // leaves only the target.
            for (int i = 0; i < disks; i++)
                if (i != q && contents[i] is { } data) RaidGalois.MulAdd(destination, data, 1);
            return true;
        }
        if (!haveQ) return false;
        // The Q weights depend on the layout family, so they must match how the array was written
        // or the result is wrong bytes rather than a failure.
        int[] slots = SyndromeSlots(p, q, disks, IsDdf(_layout));
        if (missing < 0) {
            // Data disk failed: Q = Σ aᵢ·Dᵢ ⇒ aₜ·Dₜ = Q ⊕ Σ_{i≠t} aᵢ·Dᵢ.
            contents[q]!.CopyTo(destination);
            for (int i = 0; i < disks; i++)
                if (slots[i] >= 0 && contents[i] is { } d)
                    RaidGalois.MulAdd(destination, d, RaidGalois.Power(slots[i]));
            // Multiplying by α to the minus slot divides out the target's own coefficient; a
            // target slot of 3 scales by α^-3.
            RaidGalois.Scale(destination, RaidGalois.Power(-slots[target]));   // · aₜ⁻¹ = · α^(−aₜ)
            return true;
        }
        // With one other data member also lost, Q alone gives one equation for two unknowns.
        if (!haveP) return false;   // two lost data disks need P as well as Q
        // Two failures including the target, both data disks: solve the 2×2 system over GF(2⁸).
        var pError = (byte[])contents[p]!.Clone();
        var qError = (byte[])contents[q]!.Clone();
        // After this loop pError holds Dt ⊕ Dm and qError holds at·Dt ⊕ am·Dm, with m the other
        // lost member.
        for (int i = 0; i < disks; i++)
            if (slots[i] >= 0 && contents[i] is { } d) {
                RaidGalois.MulAdd(pError, d, 1);
                RaidGalois.MulAdd(qError, d, RaidGalois.Power(slots[i]));
            }
        byte at = RaidGalois.Power(slots[target]);
        byte ad = RaidGalois.Power(slots[missing]);
        // at and ad differ whenever the two slots differ, so the sum is never zero and Inverse
        // does not throw.
        byte inv = RaidGalois.Inverse((byte)(at ^ ad));
        destination.Clear();
        RaidGalois.MulAdd(destination, qError, inv);           // both unknowns share 1/(aₜ⊕a_d)
        // Dt = (qError ⊕ am·pError)/(at ⊕ am), split here into two multiply-adds.
        RaidGalois.MulAdd(destination, pError, RaidGalois.Multiply(ad, inv));
        return true;
    }

    // The rotating (DDF) layouts weight data members by their physical member order.
    internal static bool IsDdf(ParityLayout layout)
        => layout is ParityLayout.RotatingZeroRestart or ParityLayout.RotatingNRestart or ParityLayout.RotatingNContinue;

    /// <summary>
    /// Per-member syndrome slot (−1 for the two parity members themselves): the coefficient index
    /// each data member contributes to Q, used to weight it for a Q or two-failure solve.
    /// <para>DDF slots follow physical member order; otherwise slots are counted from the member
    /// after Q, wrapping around, or from member 0 when Q is the last member.</para></summary>
    internal static int[] SyndromeSlots(int p, int q, int disks, bool ddf = false) {
        var slots = new int[disks];
        Array.Fill(slots, -1);
        if (ddf) {
            // Slots equal physical indices, so gaps remain where P and Q sit.
            for (int d = 0; d < disks; d++) if (d != p && d != q) slots[d] = d;
            return slots;
        }
        // Counting starts after Q, so the first data member after Q gets slot 0; with Q last the
        // count starts at member 0.
        int dStart = q == disks - 1 ? 0 : q + 1;
        int slot = 0;
        for (int i = 0; i < disks; i++) {
            int d = (dStart + i) % disks;
            if (d != p && d != q) slots[d] = slot++;
        }
        return slots;
    }

    // The disk holding data chunk index `dataIndex` of a stripe, and the P/Q members, per layout.
    // RAID-5 has no Q (−1).
    internal static (int Member, int P, int Q) Map(long stripe, int dataIndex, int disks,
        int parityCount, ParityLayout layout) {
        int n = disks;
        int d = dataIndex;
        // The stripe's position in the n-stripe rotation cycle, which picks where parity sits.
        int sector = (int)(stripe % n);
        if (parityCount == 1) {
            int p = layout switch {
                ParityLayout.LeftAsymmetric => n - 1 - sector,
                ParityLayout.RightAsymmetric => sector,
                ParityLayout.LeftSymmetric => n - 1 - sector,
                ParityLayout.RightSymmetric => sector,
                ParityLayout.ParityFirst => 0,
                _ => n - 1,
            };
            // Asymmetric layouts keep data in member order, skipping P; symmetric ones start data
            // right after P and wrap.
            int member = layout switch {
                ParityLayout.LeftAsymmetric or ParityLayout.RightAsymmetric => d >= p ? d + 1 : d,
                ParityLayout.LeftSymmetric or ParityLayout.RightSymmetric => (p + 1 + d) % n,
                ParityLayout.ParityFirst => d + 1,
                _ => d,
            };
            return (member, p, -1);
        } else {
            int p, q;
            switch (layout) {
                case ParityLayout.LeftAsymmetric:
                    p = n - 1 - sector; q = p + 1;
                    // When P is the last member, Q wraps to member 0, so every data chunk moves up
                    // one.
                    if (p == n - 1) { d++; q = 0; }
                    else if (d >= p) d += 2;           // skip P and Q slots
                    break;
                case ParityLayout.RightAsymmetric:
                    p = sector; q = p + 1;
                    if (p == n - 1) { d++; q = 0; }
                    else if (d >= p) d += 2;
                    break;
                case ParityLayout.LeftSymmetric:
                    p = n - 1 - sector; q = (p + 1) % n;
                    d = (p + 2 + d) % n;               // data slots start after Q
                    break;
                case ParityLayout.RightSymmetric:
                    p = sector; q = (p + 1) % n;
                    d = (p + 2 + d) % n;
                    break;
                case ParityLayout.ParityFirst:
                    p = 0; q = 1;
                    d += 2;
                    break;
                case ParityLayout.RotatingZeroRestart:
                    p = sector; q = p + 1;
                    if (p == n - 1) { d++; q = 0; }
                    else if (d >= p) d += 2;
                    break;
                case ParityLayout.RotatingNRestart:
                    // This rotation runs one stripe ahead of the left-asymmetric one.
                    p = n - 1 - (int)((stripe + 1) % n); q = p + 1;
                    if (p == n - 1) { d++; q = 0; }
                    else if (d >= p) d += 2;
                    break;
                case ParityLayout.RotatingNContinue:
                    // Q sits just before P here, wrapping to the last member when P is 0.
                    p = n - 1 - sector; q = (p + n - 1) % n;
                    d = (p + 1 + d) % n;
                    break;
                default:
                    p = n - 2; q = n - 1;
                    break;
            }
            return (d, p, q);
        }
    }
}
