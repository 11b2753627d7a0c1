using System.Data.SqlClient;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;

public class ClrUserDefinedFunctions
{
    [SqlFunction]
    public static SqlString fn_object_definition()
    {
        // The context connection reuses the calling session and only works when SQL Server invokes
        // this code.
        using (SqlConnection connection = new SqlConnection("context connection=true"))
        using (SqlCommand command = new SqlCommand())
        {
            connection.Open();
        }

        // The result is always this fixed text.
        return new SqlString("Hello");
    }
}
