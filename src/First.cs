/*
 * Implements a SQL Server CLR user-defined aggregate that returns the string value of the first
 * row it accumulates. An empty group yields SQL NULL. Init resets a buffer and a row counter.
 * Accumulate counts every row and stores a value only from the first one. Merge combines partial
 * results, Terminate returns the buffer, and Write and Read carry both fields in the same order.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;
using System.IO;



[Serializable]
[SqlUserDefinedAggregate(Format.UserDefined, IsInvariantToDuplicates = false, IsInvariantToNulls = true,
    IsInvariantToOrder = true, MaxByteSize = -1)]
public class First : IBinarySerialize
{
    private StringBuilder recs_buffer;
    private long recs_cnt;
    public void Init()
    {
        recs_buffer = new StringBuilder();
        recs_cnt = 0;
    }

    public void Accumulate(SqlString rec_value)
    {
        recs_cnt++;
        if (!rec_value.IsNull)
        {
            // recs_cnt counts null rows too, so a value is kept only when the very first row is
            // non-null, and later rows never append.
            if (recs_cnt == 1)
            {
                recs_buffer.Append(rec_value.Value);
            }
        }
    }

        


    public void Merge(First other)
    {
        // The other partial's rows follow this one's, so its first value is the group's only when
        // this partial has no rows.
        if (recs_cnt == 0) recs_buffer.Append( other.recs_buffer);
        recs_cnt += other.recs_cnt;
    }

    public SqlString Terminate()
    {
        String output = string.Empty;

        // An empty buffer yields SQL NULL, whether nothing was kept or the kept value was an empty
        // string.
        if (recs_buffer != null && recs_buffer.Length > 0)
        {
            // The buffer holds the first row's value.
            output = recs_buffer.ToString();
        }
        else
        {
            output = null;
        }
        return new SqlString( output); 
            
    }
    public void Read(BinaryReader r)
    {
        recs_buffer = new StringBuilder(r.ReadString());
        recs_cnt = r.ReadInt64();
    }

    public void Write(BinaryWriter w)
    {
        w.Write(recs_buffer.ToString());
        w.Write(recs_cnt);
    }
}
