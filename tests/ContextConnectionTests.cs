using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Xunit;

// Jobs 24-29. These tests set the context connection's static handler, so they stay in this one
// class and never run in parallel.
public class ContextConnectionTests
{
    private readonly List<string> sent = new List<string>();
    /// <summary>
    /// Holds a copy of the last query's parameters.
    /// </summary>
    private IReadOnlyDictionary<string, object> parameters;

    private void Answer(Func<string, object> answer, string database = "Sales")
    {
        // Each Answer starts a new record of the queries sent.
        sent.Clear();
        SqlConnection.CurrentDatabase = database;
        SqlConnection.Handler = (text, values) =>
        {
            sent.Add(text);
            parameters = new Dictionary<string, object>(values);
            return answer(text);
        };
    }

    // Takes the index query for an object_type of " i " and the table query otherwise.
    private void TakesTheIndexOrTheTableQuery(Func<SqlString, SqlString, SqlString, SqlString> function, string catalogView)
    {
        // A ] in the database name must reach the query doubled, as [my]]db].
        Answer(text => "found", "my]db");
        // " i ", spaces included, picks the index query, which resolves the index under OBJECT_ID
        // of its parent.
        Assert.Equal("found", function("IX_Orders", " i ", "dbo.Orders").Value);
        Assert.Contains("[my]]db].[sys].[" + catalogView + "]", sent[0]);
        Assert.Contains("OBJECT_ID(@object_parent)", sent[0]);
        Assert.Equal(new SqlString("IX_Orders"), parameters["@object_name"]);
        Assert.Equal(new SqlString("dbo.Orders"), parameters["@object_parent"]);

        Answer(text => DBNull.Value);
        // A NULL schema is passed on as SqlString.Null, and the query itself defaults it to dbo.
        Assert.True(function("Orders", "U", SqlString.Null).IsNull);
        // The table query reads sys.all_objects of the current database.
        Assert.Contains("[Sales].[sys].[all_objects]", sent[0]);
        Assert.Contains("ISNULL(@object_parent, 'dbo')", sent[0]);
        Assert.Equal(SqlString.Null, parameters["@object_parent"]);
    }

    [Fact]
    public void ObjectFilegroupTakesTheIndexOrTheTableQuery() => TakesTheIndexOrTheTableQuery(ClrDDL.fn_object_filegroup, "filegroups");

    [Fact]
    public void ObjectPartitionschemeTakesTheIndexOrTheTableQuery() => TakesTheIndexOrTheTableQuery(ClrDDL.fn_object_partitionscheme, "partition_schemes");

    [Fact]
    public void ObjectPartitioncolumnReadsTheTableOfTheCurrentDatabase()
    {
        Answer(text => "OrderYear", "my]db");
        Assert.Equal("OrderYear", ClrDDL.fn_object_partitioncolumn("Orders", "dbo").Value);
        Assert.Contains("INNER JOIN [my]]db].[sys].[index_columns] ic", sent[0]);
        Assert.Equal(new SqlString("Orders"), parameters["@object_name"]);
        Assert.Equal(new SqlString("dbo"), parameters["@object_parent"]);

        Answer(text => DBNull.Value);
        Assert.True(ClrDDL.fn_object_partitioncolumn("Orders", "dbo").IsNull);
    }

    [Fact]
    public void ObjectDefinitionNeedsAKnownDatabase()
    {
        // The view lives in the database Archive, not in the current database Sales.
        Answer(text => text.Contains("DB_NAME(") ? "Archive" : text.Contains("FROM [Archive].sys.all_sql_modules") ? "CREATE VIEW dbo.v AS SELECT 1" : DBNull.Value);
        // The definition must come from Archive, the database that DB_NAME names, not from the
        // current Sales.
        Assert.Equal("CREATE VIEW dbo.v AS SELECT 1", ClrObjDef.fn_object_definition(7, 6).Value);
        Assert.Equal(new SqlInt64(7), parameters["@object_id"]);
        Assert.Equal("CREATE VIEW dbo.v AS SELECT 1", ClrSmartDML.fn_object_definition(7, 6).Value);
        // A database_id of 0 gives NULL.
        Assert.True(ClrObjDef.fn_object_definition(7, 0).IsNull);

        Answer(text => DBNull.Value);
        // An unknown database gives NULL after the DB_NAME query alone.
        Assert.True(ClrObjDef.fn_object_definition(7, 99).IsNull);
        Assert.Equal(new SqlInt64(99), parameters["@database_id"]);
        Assert.Single(sent);
        Assert.True(ClrSmartDML.fn_object_definition(7, 99).IsNull);
    }

    private void AnswerDelete(long rows, int matching, int notMatching)
    {
        // Any other query throws, so an unexpected query fails the test.
        Answer(text => text.Contains("sys.partitions") ? rows
            : text.Contains("TRUNCATE") ? -1
            : text.Contains("WHERE NOT (amount > 0)") ? notMatching
            : text.Contains("WHERE (amount > 0)") ? (object)matching : throw new InvalidOperationException(text));
    }

    [Fact]
    public void SmartDeleteTruncatesOnlyWhenEveryRowMatches()
    {
        // An empty table stops after the row count.
        AnswerDelete(0, 0, 0);
        Assert.True(ClrSmartDML.fn_smart_delete("Orders", "dbo", "Sales", "amount > 0", 50, 1000, 100).Value);
        Assert.Single(sent);
        Assert.Equal("[Sales].[dbo].[Orders]", parameters["@object_name"]);

        // With no matching row, the function stops after the first probe.
        AnswerDelete(3, 0, 3);
        Assert.True(ClrSmartDML.fn_smart_delete("Orders", "dbo", "Sales", "amount > 0", 50, 1000, 100).Value);
        Assert.Equal(2, sent.Count);

        // No row fails the clause, so the table is truncated.
        AnswerDelete(3, 1, 0);
        Assert.True(ClrSmartDML.fn_smart_delete("Orders", "dbo", "Sales", "amount > 0", 50, 1000, 100).Value);
        Assert.Equal(" TRUNCATE TABLE [Sales].[dbo].[Orders]", sent[^1]);

        // Some rows match and some do not, so there is no TRUNCATE and the result is false.
        AnswerDelete(3, 1, 1);
        Assert.False(ClrSmartDML.fn_smart_delete("Orders", "dbo", "Sales", "amount > 0", 50, 1000, 100).Value);
        Assert.DoesNotContain(sent, text => text.Contains("TRUNCATE"));

        // A table that does not exist has no partitions, so the count query returns no row.
        Answer(text => null);
        Assert.True(ClrSmartDML.fn_smart_delete("Missing", "dbo", "Sales", "amount > 0", 50, 1000, 100).Value);
    }

    [Fact]
    public void ObjectDbnameGivesTheCurrentDatabase()
    {
        // Only the exact DB_NAME() query is answered.
        Answer(text => text == " SELECT 'result' = DB_NAME()" ? SqlConnection.CurrentDatabase : null, "Sales");
        Assert.Equal("Sales", ClrSmartDML.fn_object_dbname(1).Value);
    }
}
