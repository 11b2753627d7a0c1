// Does SQL Server's part for every job of Back end: calls each function and aggregate as SQL Server
// does, through reflection on the members that CREATE FUNCTION and CREATE AGGREGATE name, and prints
// one line a call. For the context-connection functions it answers their queries from a small
// catalog held here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.SqlServer.Server;
using RegexTools;

static class Program
{
    static void Main()
    {
        // The first row's value is NULL but still takes position 1, so position 3 is 'c'.
        Aggregate(new NthAgg(), new object[] { null, 3L }, new object[] { "b", 3L }, new object[] { "c", 3L });
        Aggregate(new FirstAgg(), new object[] { "a" }, new object[] { "b" }, new object[] { "c" });
        // The trailing NULL does not replace 'b'.
        Aggregate(new LastAgg(), new object[] { "a" }, new object[] { "b" }, new object[] { null });
        // The range is 9 - (-2) = 11.
        Aggregate(new RangeAgg(), new object[] { 4.0 }, new object[] { -2.0 }, new object[] { 9.0 });
        // Each value is wrapped in the qualifier and joined with the delimiter, giving
        // "a";"b";"c".
        Aggregate(new ListAgg(), new object[] { "a", ";", "\"" }, new object[] { "b", ";", "\"" }, new object[] { "c", ";", "\"" });
        Aggregate(new ModeAgg(), new object[] { "a" }, new object[] { "b" }, new object[] { "b" });
        // With four values the median is the mean of the two middle ones: (3 + 5) / 2 = 4.
        Aggregate(new MedianAgg(), new object[] { 1.0 }, new object[] { 3.0 }, new object[] { 5.0 }, new object[] { 7.0 });

        var compressed = (SqlBytes)Call(typeof(CompressionTools), "Compress", new SqlBytes(Encoding.UTF8.GetBytes("hello hello hello")));
        var decompressed = CompressionTools.Decompress(new SqlBytes(compressed.Value));
        // Decompress is called directly so that its bytes print as text, since Show prints
        // SqlBytes as hex.
        Print("Decompress(" + Show(compressed) + ")", Encoding.UTF8.GetString(decompressed.Value));

        // k becomes s, e becomes i, and g is inserted: 3 edits.
        Call(typeof(Levenshtein), "EditDistance", "kitten", "sitting", false);
        // Case is ignored and the swap of b and c counts as one edit, so the distance is 1.
        Call(typeof(DamerauLevenshtein), "EditDistance", "abcd", "ACBD", true);
        Call(typeof(JaroWinkler), "SimilarityScore", "MARTHA", "MARHTA");
        Call(typeof(JaroWinkler), "FirstIndexOf", "hello world", "o");
        Call(typeof(JaroWinkler), "FirstIndexOfPattern", "order 2026", "[0-9]+");
        Call(typeof(JaroWinkler), "LastIndexOf", "hello world", "o");
        Call(typeof(JaroWinkler), "Contains", "hello world", "world");

        // The true flag ignores case, so ^h matches Hello.
        Call(typeof(RegexFn), "RegExIsMatch", "Hello", "^h", true);
        Call(typeof(RegexFn), "RegExReplace", "a1b22c333", "[0-9]+", "#", false);
        Table(typeof(RegexFn), "RegExMatches", "a1b22c333", "[0-9]+", false);
        Table(typeof(RegexFn), "RegExSplit", "a,b;c", "[,;]", false);
        Call(typeof(RegexFn), "RegExOccurs", "a1b22c333", "[0-9]+", false);
        // A NULL pattern gives 0, not NULL.
        Call(typeof(RegexFn), "RegExOccurs", "a1b22c333", null, false);
        Call(typeof(RegexFn), "RegExInstr", "a1b22c333", "[0-9]{2}", false);
        // The last argument picks a match by its zero-based number from the start offset, so 1
        // gives the second match, '22'.
        Call(typeof(RegexFn), "RegExSubstr", "a1b22c333", "[0-9]+", false, 0L, 1L);

        // The handler and the current database must be set before any function opens its context
        // connection.
        SqlConnection.CurrentDatabase = "Sales";
        SqlConnection.Handler = Answer;
        // The object type " i " selects the index query, which looks the index up under its parent
        // table.
        Call(typeof(ClrDDL), "fn_object_filegroup", "IX_Orders_Customer", " i ", "dbo.Orders");
        Call(typeof(ClrDDL), "fn_object_partitionscheme", "Orders", "U", "dbo");
        Call(typeof(ClrDDL), "fn_object_partitioncolumn", "Orders", "dbo");
        Call(typeof(ClrObjDef), "fn_object_definition", 102L, 5L);
        Call(typeof(ClrObjDef), "fn_object_definition", 102L, 0L);
        // threshold_percent is SqlInt16, so 50 goes in as a short to fit SqlInt16's constructor.
        // Two of the three orders are over 100 and one is not, so nothing is truncated and the
        // result is False.
        Call(typeof(ClrSmartDML), "fn_smart_delete", "Orders", "dbo", "Sales", "amount > 100", (short)50, 1000, 100);
        Call(typeof(ClrSmartDML), "fn_object_dbname", 101L);
    }

    // The catalog of the database Sales (database_id 5): the view dbo.BigOrders (object_id 102), and
    // the table dbo.Orders, whose heap sits on the partition scheme ps_OrderYear, partitioned on
    // OrderYear, and whose index IX_Orders_Customer sits on the filegroup FG_ORDERS.
    static readonly Dictionary<long, string> Databases = new Dictionary<long, string> { [5] = "Sales" };
    static readonly Dictionary<long, string> Definitions = new Dictionary<long, string>
    {
        [102] = "CREATE VIEW dbo.BigOrders AS SELECT id, amount FROM dbo.Orders WHERE amount > 100"
    };
    static readonly (string Table, string Name, string Filegroup, string Scheme, string Column)[] Indexes =
    {
        ("Orders", null, null, "ps_OrderYear", "OrderYear"),
        ("Orders", "IX_Orders_Customer", "FG_ORDERS", null, null),
    };
    record Order(int Id, int OrderYear, decimal Amount);
    static readonly List<Order> Orders = new List<Order> { new Order(1, 2025, 50m), new Order(2, 2026, 250m), new Order(3, 2026, 120m) };
    // The where clauses that this example passes to fn_smart_delete, as tests on the table's rows.
    static readonly Dictionary<string, Func<Order, bool>> Filters = new Dictionary<string, Func<Order, bool>>
    {
        ["amount > 100"] = row => row.Amount > 100
    };

    // Answers each query that the functions send, as SQL Server would, telling them apart by the
    // catalog views and functions that they name.
    static object Answer(string text, IReadOnlyDictionary<string, object> parameters)
    {
        // ClrDDL parameters arrive as Sql types. A Null one becomes null, so the table query can
        // default a NULL parent to dbo.
        string Value(string name) => ((INullable)parameters[name]).IsNull ? null : parameters[name].ToString();
        if (text.Contains("FROM [Sales].sys.all_sql_modules"))
            return Definitions.TryGetValue(((SqlInt64)parameters["@object_id"]).Value, out var definition) ? definition : DBNull.Value;
        if (text.Contains("DB_NAME(@database_id)"))
            return Databases.TryGetValue(((SqlInt64)parameters["@database_id"]).Value, out var database) ? database : DBNull.Value;
        if (text.Contains("DB_NAME()"))
            return SqlConnection.CurrentDatabase;
        if (text.Contains("sys.partitions p WITH (NOLOCK)"))
            return (string)parameters["@object_name"] == "[Sales].[dbo].[Orders]" ? (object)(long)Orders.Count : null;
        if (text.Contains("TRUNCATE TABLE [Sales].[dbo].[Orders]"))
        {
            Orders.Clear();
            // This is the -1 that SQL Server reports for TRUNCATE, and fn_smart_delete reads any
            // nonzero value as success.
            return -1;
        }
        if (text.Contains("'DelCnt'") && text.Contains("FROM [Sales].[dbo].[Orders]"))
        {
            // Finds the clause that the query names. A clause missing from Filters throws.
            var filter = Filters.First(pair => text.Contains("(" + pair.Key + ")"));
            var negated = text.Contains("WHERE NOT (");
            // The NOT query counts the rows that fail the test. Min(1, …) copies the TOP 1 probe,
            // so the answer is 0 or 1. For amount > 100 both queries give 1.
            return Math.Min(1, Orders.Count(row => filter.Value(row) != negated));
        }

        // Index queries pass the parent as "dbo.Orders". Rows with no index name stand for the
        // table itself. With no match, the default tuple holds only nulls, so the answer becomes
        // DBNull.
        var index = text.Contains("OBJECT_ID(@object_parent)")
            ? Indexes.FirstOrDefault(i => "dbo." + i.Table == Value("@object_parent") && i.Name == Value("@object_name"))
            : Indexes.FirstOrDefault(i => (Value("@object_parent") ?? "dbo") == "dbo" && i.Table == Value("@object_name") && i.Name == null);
        // An unknown query shape throws instead of getting a wrong answer.
        var found = text.Contains("[sys].[partition_schemes]") ? index.Scheme
            : text.Contains("[sys].[index_columns]") ? index.Column
            : text.Contains("[sys].[filegroups]") ? index.Filegroup
            : throw new InvalidOperationException("No answer for: " + text);
        return (object)found ?? DBNull.Value;
    }

    static void Aggregate(object aggregate, params object[][] rows)
    {
        var type = aggregate.GetType();
        var accumulate = type.GetMethod("Accumulate");
        // Init must run before the first Accumulate.
        type.GetMethod("Init").Invoke(aggregate, null);
        foreach (var row in rows)
            accumulate.Invoke(aggregate, ToSql(accumulate, row));
        var over = string.Join(", ", rows.Select(row => "(" + string.Join(", ", row.Select(Show)) + ")"));
        Print(type.Name + " over " + over, type.GetMethod("Terminate").Invoke(aggregate, null));
    }

    static object Call(Type type, string method, params object[] args)
    {
        var function = type.GetMethod(method);
        var result = function.Invoke(null, ToSql(function, args));
        Print(Signature(function, args), result);
        return result;
    }

    // Reads a table-valued function's rows: one call, for each item that it returns, of the
    // private static method that FillRowMethodName names, whose out parameters make the row.
    static void Table(Type type, string method, params object[] args)
    {
        var function = type.GetMethod(method);
        // Only a non-public static fill-row method is found.
        var fillRow = type.GetMethod(function.GetCustomAttribute<SqlFunctionAttribute>().FillRowMethodName, BindingFlags.NonPublic | BindingFlags.Static);
        var call = Signature(function, args);
        // A null sequence gives no rows.
        foreach (var item in (IEnumerable)function.Invoke(null, ToSql(function, args)) ?? Array.Empty<object>())
        {
            var values = new object[fillRow.GetParameters().Length];
            values[0] = item;
            // Invoke writes the out values back into the array after slot 0, which holds the item.
            fillRow.Invoke(null, values);
            Console.WriteLine(call + " row: " + string.Join(", ", values.Skip(1).Select(Show)));
        }
    }

    static string Signature(MethodInfo function, object[] args) =>
        (function.GetCustomAttribute<SqlFunctionAttribute>()?.Name ?? function.Name) + "(" + string.Join(", ", args.Select(Show)) + ")";

    // Turns plain values into the Sql types of the method's parameters, null into their Null.
    static object[] ToSql(MethodInfo method, object[] values) => values.Select((value, i) =>
    {
        var type = method.GetParameters()[i].ParameterType;
        if (value == null)
            return type.GetField("Null")?.GetValue(null);
        // Plain values go to the Sql type's constructor, e.g. "kitten" to new SqlString("kitten").
        return type.IsInstanceOfType(value) ? value : Activator.CreateInstance(type, value);
    }).ToArray();

    static void Print(string call, object result) => Console.WriteLine(call + " = " + Show(result));

    /// <summary>
    /// A SqlBytes that is Null is caught by the first test, before its Value could be read.
    /// </summary>
    static string Show(object value) =>
        value == null || value is INullable nullable && nullable.IsNull ? "NULL"
        : value is SqlBytes bytes ? "0x" + Convert.ToHexString(bytes.Value)
        : value is string || value is SqlString ? "'" + value + "'"
        : value.ToString();
}
