/*
 * Three SQL Server CLR scalar functions look up storage details for an object in the calling
 * database: the filegroup of a table or index, its partition scheme, and a table's partitioning
 * column. Each one opens the in-process context connection, builds a catalog query against the
 * current database's sys views, binds the name and parent as parameters, and reads one scalar.
 * Every query yields exactly one row holding a name or NULL, and the C# side maps NULL or blank to
 * a SQL NULL result. The functions share no state.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;

public class ClrDDL
{
    /// <summary>
    /// Returns a filegroup_name if found
    /// </summary>
    /// <param name="object_name">Table or View name</param>
    /// <param name="object_type">Valid types are I for Indexes and U for Tables or Views</param>
    /// <param name="object_parent">Name of the indexes table, tables or view parent name</param>
    /// <returns>null if not found, otherwise filegroup name</returns>
    [SqlFunction(DataAccess = DataAccessKind.Read, SystemDataAccess = SystemDataAccessKind.Read)]
    public static SqlString fn_object_filegroup(SqlString object_name, SqlString object_type, SqlString object_parent)
    {
        string _Result = null;
        string _DatabaseName = String.Empty;

        // The context connection runs inside the caller's session, so Database below is the
        // caller's current database.
        using (SqlConnection _SqlConnection = new SqlConnection("context connection=true"))
        using (SqlCommand _SqlCommand = new SqlCommand())
        {
            _SqlConnection.Open();

            _SqlCommand.Connection = _SqlConnection;
            // Doubling each closing bracket keeps the name valid inside the [ ] delimiters: a
            // database named a]b becomes [a]]b], instead of ending the identifier early.
            _DatabaseName = _SqlConnection.Database.Replace("]", "]]");

            if (object_type.ToString().Trim().ToUpper() == "I")
            {
                // Index case: object_name is the index name and object_parent the owning table,
                // resolved by OBJECT_ID. The extra NULL row guarantees one result row, and ORDER
                // BY 1 DESC puts any real name ahead of it because SQL Server sorts NULL lowest.
                // NULL is returned only when nothing matched, and among several names the
                // alphabetically highest wins.
                _SqlCommand.CommandText = @" SELECT TOP 1 'fg_name' = NULLIF(fg_name,'') FROM (
  SELECT 'fg_name' = NULL UNION
  SELECT DISTINCT 'fg_name' = fg.name
  FROM [" + _DatabaseName + @"].[sys].[indexes] idx
  INNER JOIN [" + _DatabaseName + @"].[sys].[filegroups] fg
      ON idx.data_space_id = fg.data_space_id
  WHERE idx.[name] = @object_name
      AND idx.[object_id] = OBJECT_ID(@object_parent)
  ) DTBL ORDER BY 1 DESC ";
            }
            else
            {
                // Table or view case: object_parent is the schema, defaulting to dbo when NULL.
                // Only heap (type 0) or clustered (type 1) rows count, since they hold the data
                // itself; nonclustered indexes are ignored.
                _SqlCommand.CommandText = @" SELECT TOP 1 'fg_name' = NULLIF(fg_name,'') FROM (
  SELECT 'fg_name' = NULL UNION
  SELECT DISTINCT 'fg_name' = fg.name
  FROM [" + _DatabaseName + @"].[sys].[all_objects] obj
  INNER JOIN [" + _DatabaseName + @"].[sys].[schemas] sch
      ON obj.[schema_id] = sch.[schema_id]
  INNER JOIN [" + _DatabaseName + @"].[sys].[indexes] idx
      ON obj.[object_id] = idx.[object_id]
  INNER JOIN [" + _DatabaseName + @"].[sys].[filegroups] fg
      ON idx.data_space_id = fg.data_space_id
  WHERE idx.[type] IN(0,1)
	     AND sch.[name] = ISNULL(@object_parent, 'dbo')
      AND obj.[name] = @object_name
  ) DTBL ORDER BY 1 DESC ";
            }

            // A SqlString.Null argument binds as a SQL NULL parameter, which the ISNULL default
            // for the schema relies on.
            _SqlCommand.Parameters.AddWithValue("@object_name", object_name);
            _SqlCommand.Parameters.AddWithValue("@object_parent", object_parent);

            // The query always returns a row, so ExecuteScalar gives a name or DBNull, and
            // DBNull.ToString() yields an empty string.
            _Result = _SqlCommand.ExecuteScalar().ToString();
        }

        // A missing or whitespace-only name comes back as SQL NULL.
        return (_Result.Trim() == string.Empty ? null : new SqlString(_Result));
    }


    /// <summary>
    /// Returns string with partition scheme name if found
    /// </summary>
    /// <param name="object_name">Table or View name</param>
    /// <param name="object_type">Valid types are I for Indexes and U for Tables or Views</param>
    /// <param name="object_parent">Name of the indexes table, tables or view parent name</param>
    /// <returns>null if not found, otherwise partition scheme name</returns>
    [SqlFunction(DataAccess = DataAccessKind.Read, SystemDataAccess = SystemDataAccessKind.Read)]
    public static SqlString fn_object_partitionscheme(SqlString object_name, SqlString object_type, SqlString object_parent)
    {
        string _Result = null;
        string _DatabaseName = String.Empty;

        using (SqlConnection _SqlConnection = new SqlConnection("context connection=true"))
        using (SqlCommand _SqlCommand = new SqlCommand())
        {
            _SqlConnection.Open();

            _SqlCommand.Connection = _SqlConnection;
            _DatabaseName = _SqlConnection.Database.Replace("]", "]]");

            if (object_type.ToString().Trim().ToUpper() == "I")
            {
                // Reaching partition_schemes through the index's data space means an index stored
                // on an ordinary filegroup matches no row, so the result is NULL.
                _SqlCommand.CommandText = @" SELECT TOP 1 'ps_name' = NULLIF(ps_name,'')
 FROM (
  SELECT 'ps_name' = NULL UNION
  SELECT DISTINCT 'ps_name' = ps.name
  FROM [" + _DatabaseName + @"].[sys].[partitions] p
  INNER JOIN [" + _DatabaseName + @"].[sys].[all_objects] obj
      ON p.[object_id] = obj.[object_id]
  INNER JOIN [" + _DatabaseName + @"].[sys].[schemas] sch
      ON obj.[schema_id] = sch.[schema_id]
  INNER JOIN [" + _DatabaseName + @"].[sys].[indexes] idx
      ON obj.[object_id] = idx.[object_id]
      AND p.index_id = idx.index_id
  INNER JOIN [" + _DatabaseName + @"].[sys].[data_spaces] d
      ON d.data_space_id = idx.data_space_id
  INNER JOIN [" + _DatabaseName + @"].[sys].[partition_schemes] ps
      ON d.data_space_id = ps.data_space_id
  WHERE idx.[object_id] = OBJECT_ID(@object_parent)
      AND idx.[name] = @object_name
  ) DTBL ORDER BY 1 DESC ";
            }
            else
            {
                // Unlike the filegroup table query, index type is not restricted here, so a
                // partition scheme under any index of the table, clustered or nonclustered, can be
                // returned.
                _SqlCommand.CommandText = @" SELECT TOP 1 'ps_name' = NULLIF(ps_name,'')
 FROM (
  SELECT 'ps_name' = NULL UNION
  SELECT DISTINCT 'ps_name' = ps.name
  FROM [" + _DatabaseName + @"].[sys].[partitions] p
  INNER JOIN [" + _DatabaseName + @"].[sys].[all_objects] obj
      ON p.[object_id] = obj.[object_id]
  INNER JOIN [" + _DatabaseName + @"].[sys].[schemas] sch
      ON obj.[schema_id] = sch.[schema_id]
  INNER JOIN [" + _DatabaseName + @"].[sys].[indexes] idx
      ON obj.[object_id] = idx.[object_id]
      AND p.index_id = idx.index_id
  INNER JOIN [" + _DatabaseName + @"].[sys].[data_spaces] d
      ON d.data_space_id = idx.data_space_id
  INNER JOIN [" + _DatabaseName + @"].[sys].[partition_schemes] ps
      ON d.data_space_id = ps.data_space_id
  WHERE sch.[name] = ISNULL(@object_parent, 'dbo')
      AND obj.[name] = @object_name
  ) DTBL ORDER BY 1 DESC ";
            }

            _SqlCommand.Parameters.AddWithValue("@object_name", object_name);
            _SqlCommand.Parameters.AddWithValue("@object_parent", object_parent);

            _Result = _SqlCommand.ExecuteScalar().ToString();
        }

        return (_Result.Trim() == string.Empty ? null : new SqlString(_Result));
    }


    /// <summary>
    /// Returns column name found on the partitions
    /// </summary>
    /// <param name="object_name">Table or View name</param>
    /// <param name="object_parent">Name of the table or view parent name</param>
    /// <returns>null if not found, otherwise column name</returns>
    [SqlFunction(DataAccess = DataAccessKind.Read, SystemDataAccess = SystemDataAccessKind.Read)]
    public static SqlString fn_object_partitioncolumn(SqlString object_name, SqlString object_parent)
    {
        string _Result = null;
        string _DatabaseName = String.Empty;

        using (SqlConnection _SqlConnection = new SqlConnection("context connection=true"))
        using (SqlCommand _SqlCommand = new SqlCommand())
        {
            _SqlConnection.Open();

            _SqlCommand.Connection = _SqlConnection;
            _DatabaseName = _SqlConnection.Database.Replace("]", "]]");

            // partition_ordinal > 0 keeps only partitioning columns, and index_id < 2 limits the
            // search to the heap or clustered index; an unpartitioned table falls back to the NULL
            // row.
            _SqlCommand.CommandText = @" SELECT TOP 1 'pc_name' = NULLIF(pc_name,'')
FROM (
  SELECT 'pc_name' = NULL
  UNION
  SELECT DISTINCT 'pc_name' = c.name
  FROM [" + _DatabaseName + @"].[sys].[all_objects] obj
  INNER JOIN [" + _DatabaseName + @"].[sys].[schemas] sch
      ON obj.[schema_id] = sch.[schema_id]
  INNER JOIN [" + _DatabaseName + @"].[sys].[indexes] idx
      ON obj.[object_id] = idx.[object_id]
  INNER JOIN [" + _DatabaseName + @"].[sys].[index_columns] ic
      ON ic.index_id = idx.index_id
      AND ic.object_id = obj.object_id
  INNER JOIN [" + _DatabaseName + @"].[sys].[columns] c
      ON c.object_id = ic.object_id
      AND c.column_id = ic.column_id
  WHERE ic.partition_ordinal > 0
      AND idx.index_id < 2
      AND sch.[name] = ISNULL(@object_parent, 'dbo')
      AND obj.[name] = @object_name
  ) DTBL ORDER BY 1 DESC ";

            _SqlCommand.Parameters.AddWithValue("@object_name", object_name);
            _SqlCommand.Parameters.AddWithValue("@object_parent", object_parent);

            _Result = _SqlCommand.ExecuteScalar().ToString();
        }

        // Same blank-to-NULL mapping as the two lookups above.
        return (_Result.Trim() == string.Empty ? null : new SqlString(_Result));
    }
}
