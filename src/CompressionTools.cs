/*
 * SQL Server CLR helpers that deflate a binary value and inflate it back. Compress is marked as a
 * deterministic SQL function with no data access, while Decompress streams the compressed bytes
 * into memory in 10000-byte chunks.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Compression;
using Microsoft.SqlServer.Server;

public class CompressionTools
{
    [Microsoft.SqlServer.Server.SqlFunction(
        IsDeterministic = true,
        DataAccess = DataAccessKind.None)]
    public static SqlBytes Compress(SqlBytes blob)
    {
        if (blob.IsNull)
            return blob;
        byte[] input = blob.Buffer;
        MemoryStream output = new MemoryStream();

        DeflateStream deflate = new DeflateStream(
            output, CompressionMode.Compress, true);
        
        deflate.Write(input, 0, input.Length);
        deflate.Flush();
        // Closing writes the final compressed block, and output stays open because leaveOpen was
        // true, so it can back the result.
        deflate.Close();

        return new SqlBytes(output);
    }

    public static SqlBytes Decompress(SqlBytes blob)
    {
        if (blob.IsNull)
            return null;
        DeflateStream deflate = new DeflateStream(
            blob.Stream, CompressionMode.Decompress, true);
        int count = 1;
        byte[] buffer = new byte[10000];
        MemoryStream ms = new MemoryStream();
        try
        {
            // Read returns 0 at the end of the compressed data, which ends the loop, and each pass
            // copies only count bytes.
            while ((count = deflate.Read(buffer, 0, buffer.Length)) > 0)
            {
                ms.Write(buffer, 0, count);
            }
        }
        finally
        {
            deflate.Close();
        }
        return new SqlBytes(ms);
    }
}
