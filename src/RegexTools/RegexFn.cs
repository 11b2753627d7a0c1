/*
 * Exposes .NET regular expressions to SQL Server as CLR functions. Scalar functions test, replace,
 * count, locate and extract matches, and two table-valued functions return matches or split pieces
 * as rows. Each function checks for a NULL input or pattern before calling the static Regex
 * methods, and turns the bit flag into IgnoreCase. For the table-valued functions, SQL Server
 * walks the returned collection and passes each element to the fill-row method named in the
 * attribute.
 */
using System;
using System.Collections;
using System.Data.SqlTypes;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Server;

namespace RegexTools
{
    public sealed class RegexFn
    {
        private RegexFn()
        {
        }

        [SqlFunction(DataAccess = DataAccessKind.None, IsDeterministic = true, IsPrecise = true, Name = "fn_regex_ismatch", SystemDataAccess = SystemDataAccessKind.None)]
        public static SqlBoolean RegExIsMatch(SqlString input, SqlString pattern, SqlBoolean ignore_case)
        {
            // A NULL input or pattern gives NULL here, while fn_regex_occurs and fn_regex_instr
            // return 0 for the same case.
            if (input.IsNull || pattern.IsNull)
                return SqlBoolean.Null;
            return new SqlBoolean(Regex.IsMatch(input.Value, pattern.Value, ignore_case.Value ? RegexOptions.IgnoreCase : RegexOptions.None));
        }

        [SqlFunction(DataAccess = DataAccessKind.None, IsDeterministic = true, IsPrecise = true, Name = "fn_regex_replace", SystemDataAccess = SystemDataAccessKind.None)]
        public static SqlString RegExReplace(SqlString input, SqlString pattern, SqlString replacement, SqlBoolean ignore_case)
        {
            if (input.IsNull || pattern.IsNull)
                return SqlString.Null;
            // Every match is replaced, and the replacement may use $1 or ${name} group
            // substitutions, so "a1b22" with "\d+" and "#" gives "a#b#".
            return new SqlString(Regex.Replace(input.Value, pattern.Value, replacement.Value, ignore_case.Value ? RegexOptions.IgnoreCase : RegexOptions.None));
        }

        [SqlFunction(DataAccess = DataAccessKind.None, IsDeterministic = true, IsPrecise = true, Name = "fn_regex_matches", SystemDataAccess = SystemDataAccessKind.None, FillRowMethodName = "GetRegExMatches")]
        public static IEnumerable RegExMatches(SqlString input, SqlString pattern, SqlBoolean ignore_case)
        {
            if (input.IsNull || pattern.IsNull)
                return null;
            return Regex.Matches(input.Value, pattern.Value, ignore_case.Value ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        private static void GetRegExMatches(object input, out SqlString match, out SqlInt32 matchIndex, out SqlInt32 matchLength)
        {
            // Each element of the MatchCollection from RegExMatches is a Match, so this cast holds
            // for its rows.
            Match regexMatch = (Match)input;
            match = new SqlString(regexMatch.Value);
            // The index is a zero-based offset into the input, so "\d" on "ab7" gives index 2 and
            // length 1.
            matchIndex = new SqlInt32(regexMatch.Index);
            matchLength = new SqlInt32(regexMatch.Length);
        }

        [SqlFunction(DataAccess = DataAccessKind.None, IsDeterministic = true, IsPrecise = true, Name = "fn_regex_split", SystemDataAccess = SystemDataAccessKind.None, FillRowMethodName = "GetRegExSplits")]
        public static IEnumerable RegExSplit(SqlString input, SqlString pattern, SqlBoolean ignore_case)
        {
            if (input.IsNull || pattern.IsNull)
                return null;
            // Adjacent delimiters yield empty strings, so "a,,b" split on "," gives the rows "a",
            // "" and "b". Captured groups in the pattern are also returned as rows.
            return Regex.Split(input.Value, pattern.Value, ignore_case.Value ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        private static void GetRegExSplits(object input, out SqlString match)
        {
            match = new SqlString((string)input);
        }

        [SqlFunction(DataAccess = DataAccessKind.None, IsDeterministic = true, IsPrecise = true, Name = "fn_regex_occurs", SystemDataAccess = SystemDataAccessKind.None)]
        public static SqlInt64 RegExOccurs(SqlString input, SqlString pattern, SqlBoolean ignore_case)
        {
            if (input.IsNull || pattern.IsNull)
                return 0L;
            // Matches do not overlap, so "aaaa" with "aa" counts 2.
            return Regex.Matches(input.Value, pattern.Value, ignore_case.Value ? RegexOptions.IgnoreCase : RegexOptions.None).Count;
        }

        [SqlFunction(DataAccess = DataAccessKind.None, IsDeterministic = true, IsPrecise = true, Name = "fn_regex_instr", SystemDataAccess = SystemDataAccessKind.None)]
        public static SqlInt64 RegExInstr(SqlString input, SqlString pattern, SqlBoolean ignore_case)
        {
            // A NULL input or pattern gives 0, the same value as a match at the very start.
            if (input.IsNull || pattern.IsNull)
                return 0L;
            // Zero-based index of the first match, and -1 when nothing matches.
            Match match = Regex.Match(input.Value, pattern.Value, ignore_case.Value ? RegexOptions.IgnoreCase : RegexOptions.None);
            return match.Success ? match.Index : -1L;
        }

        [SqlFunction(DataAccess = DataAccessKind.None, IsDeterministic = true, IsPrecise = true, Name = "fn_regex_substr", SystemDataAccess = SystemDataAccessKind.None)]
        public static SqlString RegExSubstr(SqlString input, SqlString pattern, SqlBoolean ignore_case, SqlInt64 start, SqlInt64 occurence)
        {
            if (input.IsNull || pattern.IsNull)
                return SqlString.Null;
            try
            {
                // start is a zero-based offset where the search begins, and occurence is a
                // zero-based match number. For example, "a1b2c3" with "\d", start 2 and occurence
                // 0 searches "b2c3" and returns "2".
                return Regex.Matches(input.ToString().Substring((int)start.Value), pattern.Value, ignore_case.Value ? RegexOptions.IgnoreCase : RegexOptions.None)[(int)occurence.Value].Value;
            }
            catch 
            {
                // Any exception, such as start past the input length or too few matches for
                // occurence, gives NULL instead of an error.
                return SqlString.Null;
            }
        }
    }
}
