/*
 * Implements a SQL Server CLR aggregate that returns the median of the non-null double values in a
 * group. Accumulate collects values into a list, and Merge appends another partial's list.
 * Terminate sorts the list and picks the middle value or averages the two middle ones, and an
 * empty group yields SQL NULL. Write stores the count followed by each value, and Read rebuilds
 * the list in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Server;
using System.Data.SqlTypes;
using System.IO;

[Serializable]
[SqlUserDefinedAggregate(Format.UserDefined, IsInvariantToNulls = false,
    IsInvariantToDuplicates = false, IsInvariantToOrder = false, MaxByteSize = -1)]


public struct Median : IBinarySerialize
{
    private List<double> ld;

    public void Init()
    {
        ld = new List<double>();
    }

    public void Accumulate(SqlDouble Value)
    {
        if (!Value.IsNull)
        {
            ld.Add(Value.Value);
        }
    }

    public void Merge(Median Group)
    {
        ld.AddRange(Group.ld.ToArray());
    }

    public SqlDouble Terminate()
    {
        int median_idx;

        if (ld.Count == 0)
            return SqlDouble.Null;
        ld.Sort();
        median_idx = ld.Count / 2;
        if (ld.Count % 2 == 0)
        {
            // With an even count, this averages the two middle values. For example, [1,3,4,8]
            // gives median_idx 2 and (4+3)/2 = 3.5.
            return (ld[median_idx] + ld[median_idx - 1]) / 2;
        }
        else
        {
            // With an odd count, integer division lands on the middle, so [2,5,9] gives median_idx
            // 1 and returns 5.
            return ld[median_idx];
        }
    }

    public void Read(BinaryReader r)
    {
        int Count = r.ReadInt32();
        ld = new List<double>(Count);
        for (int i = 0; i < Count; i++)
        {
            ld.Add(r.ReadDouble());
        }
    }

    public void Write(BinaryWriter w)
    {
        w.Write(ld.Count);
        foreach (double d in ld)
        {
            w.Write(d);
        }
    }
}
