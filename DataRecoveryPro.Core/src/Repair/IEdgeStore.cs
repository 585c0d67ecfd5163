namespace DataRecoveryPro.Core.Repair;

/// <summary>
/// The record an <see cref="EdgeSlotTable"/> keeps about one MCU per
/// component, and the boundary the decoder is bound to.
///
/// An interface and an indexer rather than the concrete type named by its
/// own doc, for the same reason <see cref="ITableResolver"/> is one:
/// <see cref="EdgeSlotTable"/> is the cheap VALIDATION store, and the
/// verify-assisted resync needs a decode WITHOUT that machinery - a storage
/// discipline is not a decoding semantic, and coupling them chained the
/// resynchronizer to an unrelated verifier for correctness it did not share.
/// </summary>
internal interface IEdgeStore
{
    /// <summary>
    /// Returns a writable span into the store, so writes through it change the stored edge for that
    /// MCU and slot.
    /// </summary>
    Span<short> Bottom(int mcu, int slot);
}
