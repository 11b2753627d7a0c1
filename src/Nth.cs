/*
 * Implements a SQL Server CLR aggregate that returns the string value of the row at the position
 * given by rec_no, counting rows from one in accumulation order. Accumulate counts every row, null
 * or not, and appends the value when the count matches. Merge folds in another partial, and
 * Terminate returns the buffer, or SQL NULL when the buffer is empty. Write and Read carry the
 * buffer and the count in matching order.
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
public class Nth : IBinarySerialize
{

    private StringBuilder recs_buffer;
    private long recs_cnt;

    public void Init()
    {
        recs_buffer = new StringBuilder();
        recs_cnt = 0;
    }

    public void Accumulate(SqlString rec_value, SqlInt64 rec_no)
    {
        recs_cnt++;
        if (!rec_value.IsNull)
        {
            // The SqlInt64 comparison yields a SqlBoolean, and IsTrue is false when rec_no is
            // null, so a null position keeps nothing.
            if ((rec_no == recs_cnt).IsTrue)
            {
                recs_buffer.Append(rec_value.Value);
            }
        }
    }
    public void Merge(Nth other)
    {
        // The other partial counted its rows from one, and they follow this one's, so the value it
        // kept is at position rec_no only when this partial has no rows.
        if (recs_cnt == 0) recs_buffer.Append(other.recs_buffer);
        recs_cnt += other.recs_cnt;
    }

    public SqlString Terminate()
    {
        String output = string.Empty;


        if (recs_buffer != null && recs_buffer.Length > 0)
        {
            output = recs_buffer.ToString();
        }
        else
        {
            output = null;
        }
        return new SqlString(output); 
         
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
