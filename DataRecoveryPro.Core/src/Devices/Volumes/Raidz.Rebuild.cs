namespace DataRecoveryPro.Core.Devices.Volumes;

internal static partial class Raidz
{
    /// <summary>
    /// Fills in every data column of <paramref name="buffers"/> that is null from the parity
    /// columns that are not: with k columns missing, k parities give k equations per byte, solved
    /// through the inverse of their coefficient matrix. A data column shorter than the parity
    /// counts as zeros past its end. Returns false when too few parities are left or the equations
    /// have no single answer.
    /// </summary>
    private static bool Rebuild(Column[] cols, byte[][] buffers, int nparity)
    {
        int n = cols.Length - nparity;
        int[] missing = Enumerable.Range(0, n).Where(j => buffers[nparity + j] == null).ToArray();
        if (missing.Length == 0) return true;
        int[] parity = Enumerable.Range(0, nparity).Where(p => buffers[p] != null).Take(missing.Length).ToArray();
        if (parity.Length < missing.Length) return false;

        int k = missing.Length;
        var matrix = new byte[k, k];
        for (int r = 0; r < k; r++)
            for (int i = 0; i < k; i++)
                matrix[r, i] = Coefficient(parity[r], missing[i], n);
        var inverse = Invert(matrix, k);
        if (inverse == null) return false;

        // The coefficient of every data column in every parity used, worked out once.
        var weights = new byte[k, n];
        for (int r = 0; r < k; r++)
            for (int j = 0; j < n; j++)
                weights[r, j] = Coefficient(parity[r], j, n);

        var rebuilt = missing.Select(j => new byte[cols[nparity + j].Size]).ToArray();
        int size = parity.Max(p => buffers[p].Length);
        var syndrome = new byte[k];
        for (int b = 0; b < size; b++)
        {
            // What each parity holds beyond the columns that survived: the missing columns' share.
            for (int r = 0; r < k; r++)
            {
                var held = buffers[parity[r]];
                byte value = b < held.Length ? held[b] : (byte)0;
                for (int j = 0; j < n; j++)
                    if (buffers[nparity + j] is { } column && b < column.Length && column[b] != 0)
                        value ^= Mul(weights[r, j], column[b]);
                syndrome[r] = value;
            }
            for (int i = 0; i < k; i++)
            {
                if (b >= rebuilt[i].Length) continue;
                byte x = 0;
                for (int r = 0; r < k; r++) x ^= Mul(inverse[i, r], syndrome[r]);
                rebuilt[i][b] = x;
            }
        }
        for (int i = 0; i < k; i++) buffers[nparity + missing[i]] = rebuilt[i];
        return true;
    }
}
