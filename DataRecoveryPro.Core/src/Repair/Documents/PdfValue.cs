namespace DataRecoveryPro.Core.Repair.Documents;

// Every parsed value carries the byte range it was read from.
internal abstract record PdfValue(long Start, long End);
