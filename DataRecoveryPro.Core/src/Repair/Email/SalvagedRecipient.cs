namespace DataRecoveryPro.Core.Repair.Email;

/// <summary>One recipient row of a salvaged message.</summary>
internal readonly record struct SalvagedRecipient(string Name, string Address, int Kind)
{
    /// <summary>
    /// Values of Kind.
    /// </summary>
    public const int To = 1;
    public const int Cc = 2;
    public const int Bcc = 3;
}
