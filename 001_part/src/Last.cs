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

        // Each value is stored with a trailing comma, which Terminate relies on to find the last
        // one.
        recs_buffer.Append(value.Value).Append(',');
    }
    public void Merge(Last other)
    {
        recs_buffer.Append(other.recs_buffer);
    }

    public SqlString Terminate()
    {
        String output = string.Empty;
        long len = 0;


        if (recs_buffer != null && recs_buffer.Length > 0)
        {
            // The trailing comma leaves an empty final element, so the upper bound equals the
            // value count. For example, "a,b," splits into three elements, the upper bound is 2,
            // and element 1 is "b".
            len = recs_buffer.ToString().Split(',').GetUpperBound(0);

            output = recs_buffer.ToString().Split(',')[len - 1];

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
