using System;
using System.Data.Sql;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;

public class DamerauLevenshtein
{
    
    [SqlFunction(DataAccess = DataAccessKind.None, IsDeterministic = true, IsPrecise = true, Name = "fn_damerau_levenshtein", SystemDataAccess = SystemDataAccessKind.None)]
    public static SqlInt64 EditDistance(SqlString inSrc, SqlString inTrg, SqlBoolean ignoreCase)
    {
        // Reading Value on a SQL NULL argument throws. With ignoreCase, "ABC" and "abc" score 0.
        String src = ignoreCase ? inSrc.Value.ToLower() : inSrc.Value;
        String trg = ignoreCase ? inTrg.Value.ToLower() : inTrg.Value;
        
		// lengths of both strings
        int n = src.Length, m = trg.Length, i, j;

        // get memory for our triangle cost array
        int[,] matrix = new int[n + 1, m + 1];

        int cost = 0;

        // fill in surrounding values from bottom up
        for (i = 0; i <= n; i++)
            matrix[i, 0] = i;

        for (j = 0; j <= m; j++)
            matrix[0, j] = j;

        // sweep through rest of triangle calculating and inserting min's as we move upward
        for (j = 1; j <= m; j++)
        {
            for (i = 1; i <= n; i++)
            {
                // Cost compares whole suffixes, so it can be 0 in the transposition step below.
                cost = (src.Substring(i - 1) == trg.Substring(j - 1)) ? 0 : 1;

                if (src[i - 1] == trg[j - 1])
                    matrix[i, j] = matrix[i - 1, j - 1]; // no operation required

                else
                    matrix[i, j] = System.Math.Min(System.Math.Min(matrix[i - 1, j] + 1, matrix[i, j - 1] + 1), matrix[i - 1, j - 1] + cost);

                // Swapped neighbours count as one edit: "ab" against "ba" gives 1 instead of 2.
                if (i > 1 && j > 1 && src[i - 1] == trg[j - 2] && src[i - 2] == trg[j - 1])
                {

                    // This runs after the substitution minimum, so it only lowers the cell.
                    matrix[i, j] = System.Math.Min(matrix[i, j], (matrix[i - 2, j - 2] + cost));
                }
            }
        }

        return new SqlInt64(matrix[n, m]);
    }
}
