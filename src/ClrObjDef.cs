using Microsoft.SqlServer.Server;
using System;
using System.Data.SqlTypes;
using System.Data.SqlClient;

public class ClrObjDef
{
    [SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlString fn_object_definition(SqlInt64 object_id, SqlInt64 database_id)
    {
        //declare my constituents
        string sDBName = String.Empty;
        string sTxtBuff = String.Empty;

        // The context connection reuses the calling session and must be opened inside the function
        // call.
        using (SqlConnection conn = new SqlConnection("context connection=true"))
        using (SqlCommand command = new SqlCommand())
        {
            //open my sql connection
            conn.Open();
            command.Connection = conn;

            //get the name of the database
            command.CommandText = " SELECT 'result' = DB_NAME(@database_id)";
            command.Parameters.AddWithValue("@database_id", database_id);
            // DB_NAME of an unknown id comes back as DBNull, whose ToString() is an empty string,
            // which the check below treats as a bad database.
            sDBName = command.ExecuteScalar().ToString();

            // if no database_id is passed or bad one then return null
            if ((database_id <= 0) || String.IsNullOrEmpty(sDBName))
            {
                return null;
            }

            //define the command
            command.CommandText = "SELECT 'result' = (SELECT [definition] FROM [" + sDBName.Replace("]", "]]") + "].sys.all_sql_modules WHERE [object_id] = @object_id);";
            // Both parameters stay on the same command, so @database_id is still bound here; the
            // definition is read from the catalog of the database named above.
            command.Parameters.AddWithValue("@object_id", object_id);

            //get the definition text
            sTxtBuff = command.ExecuteScalar().ToString();

            return sTxtBuff;
        }
    }

    [Microsoft.SqlServer.Server.SqlFunction(DataAccess = DataAccessKind.Read)]
    public static SqlString fn_table_definition(SqlString table_name, SqlString table_schema, SqlString table_db, SqlString
     table_filegroup)
    {
        // The implicit conversion turns "" into a non-null, empty SqlString.
        return "";
    }
};
