/*
 * Provides SQL Server CLR functions that run inside the server and query it over the in-process
 * context connection. fn_smart_delete reads a table's row count from the sys.partitions catalog
 * view, then checks whether any row matches a filter and whether any row fails it; when every row
 * matches, it truncates the table. fn_object_drop, fn_object_type and fn_object_dbname ignore
 * their argument and return the current database's name. fn_object_definition looks up a module's
 * definition text in the database named by an id, and fn_table_definition returns an empty string.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
public class ClrSmartDML
{
  [SqlFunction(DataAccess=DataAccessKind.Read, SystemDataAccess=SystemDataAccessKind.Read)]
  public static SqlBoolean fn_smart_delete( SqlString object_name, SqlString object_schema, SqlString object_db, SqlString where_clause,SqlInt16 threshold_percent,SqlInt32 large_table_threshold, SqlInt32 comit_size)
  {
    var rowcnt = 0L;
    var delcnt = 0;
    // Doubling "]" lets each name sit inside square brackets, so a name like a]b becomes [a]]b].
    var db = object_db.ToString().Replace("]", "]]");
    var schema = object_schema.ToString().Replace("]", "]]");
    var name = object_name.ToString().Replace("]", "]]");
    using (var connection = new SqlConnection("context connection=true"))
    using (var command = new SqlCommand())
    {
		connection.Open();
		command.Connection = connection;
		// Index ids 0 (heap) and 1 (clustered index) each hold every row of a table once, so
		// summing their partitions gives the table's row count without scanning it.
		command.CommandText = " SELECT 'RowCnt' = SUM(p.[rows]) " +
								" FROM [" + db + "].sys.partitions p WITH (NOLOCK) " + 
								" WHERE p.index_id IN (1,0) " +
								" AND p.[object_id] = OBJECT_ID(@object_name) " +
								" GROUP BY p.[object_id] ";
		command.Parameters.AddWithValue("@object_name", "[" + db + "].[" + schema + "].[" + name + "]");
		// With no matching object, ExecuteScalar yields null and Convert.ToInt64 turns it into 0,
		// which the next line treats as an empty table.
		rowcnt = Convert.ToInt64(command.ExecuteScalar());
		command.Parameters.Clear();
		if (rowcnt == 0) return true;
		// TOP 1 inside the derived table caps COUNT at 0 or 1, so this only tests whether any row
		// matches the filter.
		command.CommandText = " SELECT 'DelCnt' = COUNT(*) FROM (SELECT TOP 1 NULL " +
								"  FROM [" + db + "].[" + schema + "].[" + name + "] WITH (NOLOCK) " +
								" WHERE (" + where_clause.ToString() + ")) DTBL";
		delcnt = (int)command.ExecuteScalar();
		if (delcnt == 0) return true;
		// Same existence test on the negated filter: a count of 0 means no row falls outside it.
		command.CommandText = " SELECT 'DelCnt' = COUNT(*) FROM (SELECT TOP 1 NULL " +
								"  FROM [" + db + "].[" + schema + "].[" + name + "] WITH (NOLOCK) " +
								" WHERE NOT (" + where_clause.ToString() + ")) DTBL";
		delcnt = (int)command.ExecuteScalar();
		if (delcnt == 0)
		{
			command.CommandText = " TRUNCATE TABLE [" + db + "].[" + schema + "].[" + name + "]";
			// TRUNCATE reports no row count, which ExecuteNonQuery gives as -1.
			if (command.ExecuteNonQuery() != 0) return true;
			return false;
		}
    }
    // Reached when the filter matches some rows but not all, or when the truncate command reports
    // 0.
    return false;
  }

  [SqlFunction(DataAccess=DataAccessKind.Read)]
  public static SqlString fn_object_drop(SqlInt64 object_id)
  {
    var result = string.Empty;
    using (var connection = new SqlConnection("context connection=true"))
    using (var command = new SqlCommand())
    {
		connection.Open();
		command.Connection = connection;
		command.CommandText = " SELECT 'result' = DB_NAME()";
		result = command.ExecuteScalar().ToString();
    }
    return result;
  }
  
  [SqlFunction(DataAccess=DataAccessKind.Read)]
  public static SqlString fn_object_type(SqlInt64 object_id)
  {
    var result = string.Empty;
    using (var connection = new SqlConnection("context connection=true"))
    using (var command = new SqlCommand())
    {
		connection.Open();
		command.Connection = connection;
		command.CommandText = " SELECT 'result' = DB_NAME()";
		result = command.ExecuteScalar().ToString();
    }
    return result;
  }

  [SqlFunction(DataAccess=DataAccessKind.Read)]
  public static SqlString fn_object_dbname(SqlInt64 object_id)
  {
    var result = string.Empty;
    using (var connection = new SqlConnection("context connection=true"))
    using (var command = new SqlCommand())
    {
		connection.Open();
		command.Connection = connection;
		command.CommandText = " SELECT 'result' = DB_NAME()";
		result = command.ExecuteScalar().ToString();
    }
    return result;
  }

  [SqlFunction(DataAccess = DataAccessKind.Read)]
  public static SqlString fn_object_definition(SqlInt64 object_id, SqlInt64 database_id)
  {
    var result = string.Empty;
    var schema_name = string.Empty;
    var def = string.Empty;
    using (var connection = new SqlConnection("context connection=true"))
    using (var command = new SqlCommand())
    {
		connection.Open();
		command.Connection = connection;
		command.CommandText = " SELECT 'result' = DB_NAME(" + database_id.ToString() + ")";
		result = command.ExecuteScalar().ToString();
		// DB_NAME returns NULL for an unknown id, which reaches ToString as DBNull and becomes an
		// empty string.
		if (database_id <= 0 || String.IsNullOrEmpty(result))
		{
			return null;
		}
		// The database name is bracket-escaped before being placed in the query, while the object
		// id goes in as a parameter.
		command.CommandText = "SELECT 'result' = (SELECT [definition] FROM [" + result.Replace("]", "]]") + "].sys.all_sql_modules WHERE [object_id] = @object_id);";
		command.Parameters.AddWithValue("@object_id", object_id);
		def = command.ExecuteScalar().ToString();
		if (def == null)
		{
			command.CommandText = "SELECT 'result' = [schema] FROM " + result + ".sys.all_objects WHERE id = " + object_id.ToString();
			schema_name = command.ExecuteScalar().ToString();
		}
    }
	return def;
  }
  
  [SqlFunction(DataAccess = DataAccessKind.Read)]
  public static SqlString fn_table_definition(SqlString table_name, SqlString table_schema, SqlString table_db, SqlString table_filegroup)
  {
	return "";
  }
};
