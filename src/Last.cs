using System;
using System.Linq;
using System.Text;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;
using System.IO;

[Serializable]
[SqlUserDefinedAggregate(Format.UserDefined, IsInvariantToDuplicates = false, IsInvariantToNulls = true,
    IsInvariantToOrder = true, MaxByteSize = -1)]
public class Last : IBinarySerialize
{
    private StringBuilder recs_buffer;

    public void Init()
    {
        recs_buffer = new StringBuilder();
    }

    public void Accumulate(SqlString value)
    {
        if (value.IsNull)
        {
            return;
        }

        // Each value replaces the one before and is stored with a trailing comma, so an empty
        // string still counts as a value.
        recs_buffer.Clear().Append(value.Value).Append(',');
    }
    public void Merge(Last other)
    {
        // The other partial's last value, when it has one, follows this one's.
        if (other.recs_buffer.Length > 0) recs_buffer.Clear().Append(other.recs_buffer);
    }

    public SqlString Terminate()
    {
        String output = string.Empty;


        if (recs_buffer != null && recs_buffer.Length > 0)
        {
            // The buffer holds the last value followed by its comma.
            output = recs_buffer.ToString(0, recs_buffer.Length - 1);

        }
        else
        {
            // A group with only nulls appends nothing, so it returns a database null.
            output = null;
        }
        return new SqlString(output);

    }
    public void Read(BinaryReader r)
    {
        recs_buffer = new StringBuilder(r.ReadString());
    }

    public void Write(BinaryWriter w)
    {
        w.Write(recs_buffer.ToString());
    }
}
