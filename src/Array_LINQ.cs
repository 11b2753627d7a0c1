using System;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Text;

    /// <summary>
    /// NthAgg.
    /// </summary>
    [Serializable]
    [SqlUserDefinedAggregate(
      Format.UserDefined,
  IsInvariantToDuplicates = false,
  IsInvariantToNulls = true,
  IsInvariantToOrder = true,
  MaxByteSize = -1)]
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public class NthAgg : IBinarySerialize
    {
        /// <summary>
        /// Contains all the key+value combinations.
        /// </summary>
        private StringBuilder recs_buffer;

        /// <summary>
        /// Counts the number of aggregated records.
        /// </summary>
        private Int64 recs_cnt;

        /// <summary>
        /// Here we can do the initial things. 
        /// This method is called once for each group.
        /// </summary>
        public void Init()
        {
            recs_buffer = new StringBuilder();
            recs_cnt = 0;
        }

        /// <summary>
        /// This method is called for each record.
        /// This method adds the next key-value combination to the stringbuilder.
        /// </summary>
        /// <param name="rec_value"></param>
        public void Accumulate(SqlString rec_value
                            , SqlInt64 rec_no)
        {
            // The counter goes up before the null check, so null rows still take up a position.
            // With rec_no = 3, the third row of the group is kept even when the first two were
            // null.
            recs_cnt++;

            // A null at the requested position leaves the buffer empty, so Terminate returns null.
            if (rec_value.IsNull)
                return;

            // if true...
            if ((rec_no == recs_cnt))
                recs_buffer.Append(rec_value.Value);
        }

        /// <summary>
        /// Combines multiple Partial aggregations.
        /// </summary>
        /// <param name="other"></param>
        public void Merge(NthAgg other)
        {
            // The other partial counted its rows from one, and they follow this one's, so the value
            // it kept is at position rec_no only when this partial has no rows.
            if (recs_cnt == 0) this.recs_buffer.Append(other.recs_buffer);
            recs_cnt += other.recs_cnt;
        }

        /// <summary>
        /// This method is called once for each group, after all records 
        /// in the group have been processed. Terminate is called last.
        /// </summary>
        /// <returns></returns>
        public SqlString Terminate()
        {
            // Initialize the return string.
            String output = String.Empty;

            // An empty buffer means no row matched rec_no, including when rec_no is larger than
            // the row count, and the result is SQL NULL.
            if ((recs_buffer != null) && (recs_buffer.Length > 0))
                output = recs_buffer.ToString();
            else
                return null;

            return new SqlString(output);
        }

        /// <summary>
        /// Deserialize the BinaryStream of the datastructure into a BinaryReader.
        /// </summary>
        /// <param name="r"></param>
        public void Read(BinaryReader r)
        {
            recs_buffer = new StringBuilder(r.ReadString());
            recs_cnt = r.ReadInt64();
        }

        /// <summary>
        /// Convert the datastructure into a byte array and write it into a BinaryWriter.
        /// </summary>
        /// <param name="w"></param>
        public void Write(BinaryWriter w)
        {
            // The whole buffer is written as a single length-prefixed string, then the row count,
            // which Read restores in the same order.
            w.Write(recs_buffer.ToString());
            w.Write(recs_cnt);
        }
    }

    /// <summary>
    /// LastAgg.
    /// 
    /// Aggregate SQL function to get the last value from a group.
    /// </summary>
    [Serializable]
    [SqlUserDefinedAggregate(
      Format.UserDefined,
  IsInvariantToDuplicates = false,
  IsInvariantToNulls = true,
  IsInvariantToOrder = true,
  MaxByteSize = -1)]
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public class LastAgg : IBinarySerialize
    {
        private StringBuilder recs_buffer;

        /// <summary>
        /// Here we can do the initial things.
        /// </summary>
        public void Init()
        {
            recs_buffer = new StringBuilder();
        }

        /// <summary>
        /// Handles the accumulated values.
        /// </summary>
        public void Accumulate(SqlString value)
        {
            // Null values are skipped. Every other value replaces the one before and is stored
            // followed by a comma, so an empty string still counts as a value.
            if (value.IsNull)
                return;
            else
                recs_buffer.Clear().Append(value.Value).Append(',');
        }

        /// <summary>
        /// Combines multiple Partial aggregations.
        /// </summary>
        /// <param name="other"></param>
        public void Merge(LastAgg other)
        {
            // The other partial's last value, when it has one, follows this one's.
            if (other.recs_buffer.Length > 0) this.recs_buffer.Clear().Append(other.recs_buffer);
        }

        /// <summary>
        /// Final step in aggregation. Runs on the accumulated types.
        /// </summary>
        /// <returns></returns>
        public SqlString Terminate()
        {
            // Initialize the return string.
            string output  = string.Empty;

            if ((recs_buffer != null) && (recs_buffer.Length > 0))
            {
                // The buffer holds the last value followed by its comma.
                output  = recs_buffer.ToString(0, recs_buffer.Length - 1);
            }
            else
                return null;

            return new SqlString(output);
        }

        /// <summary>
        /// Read data from serialized went in.
        /// </summary>
        /// <param name="r"></param>
        public void Read(BinaryReader r)
        {
            recs_buffer = new StringBuilder(r.ReadString());
        }

        /// <summary>
        /// Write data after serialization.
        /// </summary>
        /// <param name="w"></param>
        public void Write(BinaryWriter w)
        {
            // The whole buffer is written as a single length-prefixed string, which Read restores
            // with ReadString.
            w.Write(recs_buffer.ToString());
        }
    }

    /// <summary>
    /// Range Aggregation function (Max() - Min()).
    /// </summary>
    [Serializable]
    [SqlUserDefinedAggregate(
      Format.UserDefined,
  IsInvariantToDuplicates = false,
  IsInvariantToNulls = false,
  IsInvariantToOrder = false,
  MaxByteSize = -1)]
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public struct RangeAgg : IBinarySerialize
    {
        private List<double> rl;

        /// <summary>
        /// Here we can do the initial things.
        /// </summary>
        public void Init()
        {
            rl = new List<double>();
        }

        /// <summary>
        /// Handles the accumulated values.
        /// </summary>
        public void Accumulate(SqlDouble rec_value)
        {
            // Check for DBNull.
            if (rec_value.IsNull == false)
            {
                // Fill values in array.
                rl.Add(rec_value.Value);
            }
        }

        /// <summary>
        /// Combines multiple Partial aggregations.
        /// </summary>
        /// <param name="Group"></param>
        public void Merge(RangeAgg Group)
        {
            // The other partial's values are appended after this one's. The order is irrelevant
            // because Terminate sorts the list.
            rl.AddRange(Group.rl.ToArray());
        }

        /// <summary>
        /// Final step in aggregation. Runs on the accumulated types.
        /// </summary>
        /// <returns></returns>
        public SqlDouble Terminate()
        {
            // Is array empty?
            if (rl.Count == 0) return SqlDouble.Null;
            // After sorting, the first and last elements are the minimum and maximum. For 4, -2, 9
            // the result is 9 - (-2) = 11.
            rl.Sort();
            return rl[rl.Count - 1] - rl[0];
        }

        /// <summary>
        /// Read data from serialized went in.
        /// </summary>
        /// <param name="r"></param>
        public void Read(BinaryReader r)
        {
            // First define length of list.
            int i = r.ReadInt32();
            // Allocate to save time when adding.
            rl = new List<double>(i);

            // Reads exactly the number of doubles that Write recorded in front of them.
            for (int n = 0; n < i; n++)
            {
                rl.Add(r.ReadDouble());
            }
        }

        /// <summary>
        /// Write data after serialization.
        /// </summary>
        /// <param name="w"></param>
        public void Write(BinaryWriter w)
        {
            // We write the count of elements to list, to make just one allocation on read.
            w.Write(rl.Count);

            // Each value is written as an 8-byte double, in list order.
            foreach (double rec in rl) w.Write(rec);
        }
    }

    /// <summary>
    /// List_agg SQL CLR agg core code.
    /// </summary>
    [Serializable]
    [SqlUserDefinedAggregate(
      Format.UserDefined,
  IsInvariantToDuplicates = false,
  IsInvariantToNulls = true,
  IsInvariantToOrder = true,
  MaxByteSize = -1)]
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public class ListAgg : IBinarySerialize
    {
        /// <summary>
        /// Contains all the key+value combinations.
        /// </summary>
        private StringBuilder recs_buffer;

        /// <summary>
        /// Length of the delimiter that ends the buffer.
        /// </summary>
        private Int32 delimiter_len;

        /// <summary>
        /// Here we can do the initial things.
        /// </summary>
        public void Init()
        {
            recs_buffer = new StringBuilder();
            delimiter_len = 0;
        }

        /// <summary>
        /// Handles the accumulated values.
        /// </summary>
        public void Accumulate(SqlString rec_value, SqlString delimiter, SqlString qualifier)
        {
            // Null values add neither a qualifier nor a delimiter, so they leave no gap in the
            // list.
            if (rec_value.IsNull) return;
            // A null qualifier becomes an empty string, so values are added without quoting.
            qualifier = qualifier.IsNull ? (SqlString)"" : qualifier;
            // A null delimiter falls back to a comma.
            delimiter = delimiter.IsNull ? (SqlString)",": delimiter;
            delimiter_len = delimiter.Value.Length;
            recs_buffer
                .Append(qualifier + (SqlString)rec_value.Value + qualifier)
                .Append(delimiter);
        }
        
        /// <summary>
        /// Combines multiple Partial aggregations.
        /// </summary>
        /// <param name="other"></param>
        public void Merge(ListAgg other)
        {
            // The other partial's text, including its trailing delimiter, follows this one's, so
            // one trailing trim in Terminate still applies.
            if (other.recs_buffer.Length > 0) delimiter_len = other.delimiter_len;
            recs_buffer.Append(other.recs_buffer);
        }

        /// <summary>
        /// Final step in aggregation. Runs on the accumulated types.
        /// </summary>
        /// <returns></returns>
        public SqlString Terminate()
        {
            // Initialize the return string.
            String output = String.Empty;

            // See if some data was passed... then drop the trailing delimiter.
            if ((recs_buffer != null) && (recs_buffer.Length > 0))
                output = recs_buffer.ToString(0, recs_buffer.Length - delimiter_len);
            else
                return null;

            return new SqlString(output);
        }

        /// <summary>
        /// Read data from serialized went in.
        /// </summary>
        /// <param name="r"></param>
        public void Read(BinaryReader r)
        {
            recs_buffer = new StringBuilder(r.ReadString());
            delimiter_len = r.ReadInt32();
        }

        /// <summary>
        /// Write data after serialization.
        /// </summary>
        /// <param name="w"></param>
        public void Write(BinaryWriter w)
        {
            // The whole buffer is written as a single length-prefixed string, then the delimiter's
            // length, which Read restores in the same order.
            w.Write(recs_buffer.ToString());
            w.Write(delimiter_len);
        }
    }

    /// <summary>
    /// Find the string in a set that occurs most frequently.
    /// 
    /// For bimodal values, return null. Also ignore null values.
    /// </summary>
    [Serializable]
    [SqlUserDefinedAggregate(
      Format.UserDefined,
  IsInvariantToDuplicates = false,
  IsInvariantToNulls = true,
  IsInvariantToOrder = true,
  MaxByteSize = -1)]
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public class ModeAgg : IBinarySerialize
    {
        private StringBuilder recs_buffer;

        /// <summary>
        /// Here we can do the initial things. 
        /// This method is called once for each group.
        /// </summary>
        public void Init()
        {
            recs_buffer = new StringBuilder();
        }

        /// <summary>
        /// Handles the accumulated values.
        /// </summary>
        public void Accumulate(SqlString rec_value)
        {
            // Null values are skipped. Every other value is stored followed by a comma, and
            // Terminate splits on that separator; '%' and ',' inside a value are stored as %25
            // and %2C, and Terminate turns them back.
            if (rec_value.IsNull) 
                return;
            else 
                recs_buffer.Append(rec_value.Value.Replace("%", "%25").Replace(",", "%2C")).Append(',');
        }

        /// <summary>
        /// Combines multiple Partial aggregations.
        /// </summary>
        /// <param name="other"></param>
        public void Merge(ModeAgg other)
        {
            // The other partial's comma-terminated values follow this one's. Terminate sorts them,
            // so their order does not matter.
            recs_buffer.Append(other.recs_buffer);            
        }

        /// <summary>
        /// Final step in aggregation. Runs on the accumulated types.
        /// 
        /// When multiple elements share the highest frequency, null is returned.
        /// </summary>
        /// <returns></returns>
        public SqlString Terminate()
        {
            String[] str;
            String most_frequent_item = String.Empty;
            String highest_freq_item = String.Empty;
            Int64 current_sequence = 0;
            Int64 highest_freq = 0;
            Int64 next_highest_freq = 0;

            if ((recs_buffer != null) && (recs_buffer.Length > 0))
            {
                // Removes the single trailing comma before splitting, so no empty element is
                // counted as a value.
                str = recs_buffer.ToString(0, recs_buffer.Length - 1).Split(',');
                // Sorting puts equal strings next to each other, so one pass can count each run of
                // repeats.
                Array.Sort(str);
                // Starting from null means the first element never matches, so its run always
                // starts at 1.
                highest_freq_item = null;
                most_frequent_item = null;
                for (long n = 0; n < str.Length; n++)
                {
                    if (str[n] == most_frequent_item)
                        current_sequence++;
                    else
                    {
                        current_sequence = 1;
                        most_frequent_item = str[n];
                    }

                    // Using >= means a later run that ties the best count pushes the old best into
                    // next_highest_freq. For "a,a,b,b" both counts end at 2, and the check after
                    // the loop returns null.
                    if (current_sequence >= highest_freq)
                    {
                        next_highest_freq = highest_freq;
                        highest_freq = current_sequence;
                        highest_freq_item = most_frequent_item;
                    }
                }
                // for bimodal case return null
                if (highest_freq == next_highest_freq) 
                    highest_freq_item = null;
            }
            else
                return null;

            // Return string.
            return new SqlString(highest_freq_item?.Replace("%2C", ",").Replace("%25", "%"));
        }

        /// <summary>
        /// Deserialize the BinaryStream of the datastructure into a BinaryReader.
        /// </summary>
        /// <param name="r"></param>
        public void Read(BinaryReader r)
        {
            recs_buffer = new StringBuilder(r.ReadString());
        }

        /// <summary>
        /// Convert the datastructure into a byte array and write it into a BinaryWriter.
        /// </summary>
        /// <param name="w"></param>
        public void Write(BinaryWriter w)
        {
            // The whole buffer is written as a single length-prefixed string, which Read restores
            // with ReadString.
            w.Write(recs_buffer.ToString());
        }
    }

    /// <summary>
    /// FirstAgg.
    /// 
    /// Aggregate SQL function to get the first element from a group.
    /// </summary>
    [Serializable]
    [SqlUserDefinedAggregate(
      Format.UserDefined,
  IsInvariantToDuplicates = false,
  IsInvariantToNulls = true,
  IsInvariantToOrder = true,
  MaxByteSize = -1)]
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public class FirstAgg : IBinarySerialize
    {
        /// <summary>
        /// Contains all the key+value combinations.
        /// </summary>
        private StringBuilder recs_buffer;

        /// <summary>
        /// Counts the number of aggregated records.
        /// </summary>
        private Int64 recs_cnt;

        /// <summary>
        /// Here we can do the initial things. 
        /// This method is called once for each group.
        /// </summary>
        public void Init()
        {
            recs_buffer = new StringBuilder();
            recs_cnt = 0;
        }

        /// <summary>
        /// This method is called for each record.
        /// This method adds the next key-value combination to the stringbuilder.
        /// </summary>
        /// <param name="rec_value"></param>
        public void Accumulate(SqlString rec_value)
        {
            // Counted before the null check, so only a non-null value in the very first row is
            // stored.
            recs_cnt++;

            if (rec_value.IsNull) 
                return;

            // if true...
            if (recs_cnt == 1) recs_buffer.Append(rec_value.Value);
        }

        /// <summary>
        /// Combines multiple Partial aggregations.
        /// </summary>
        /// <param name="other"></param>
        public void Merge(FirstAgg other)
        {
            // The other partial's rows follow this one's, so its first value is the group's
            // only when this partial has no rows.
            if (recs_cnt == 0) this.recs_buffer.Append(other.recs_buffer);
            recs_cnt += other.recs_cnt;
        }

        /// <summary>
        /// This method is called once for each group, after all records 
        /// in the group have been processed. Terminate is called last.
        /// </summary>
        /// <returns></returns>
        public SqlString Terminate()
        {
            // Initialize the return string.
            String output = String.Empty;

            // The buffer holds the first row's value.
            if ((recs_buffer != null) && (recs_buffer.Length > 0))
                output = recs_buffer.ToString();
            else
                return null;

            // What to return
            return new SqlString(output);
        }

        /// <summary>
        /// Deserialize the BinaryStream of the datastructure into a BinaryReader.
        /// </summary>
        /// <param name="r"></param>
        public void Read(BinaryReader r)
        {
            recs_buffer = new StringBuilder(r.ReadString());
            recs_cnt = r.ReadInt64();
        }

        /// <summary>
        /// Convert the datastructure into a byte array and write it into a BinaryWriter.
        /// </summary>
        /// <param name="w"></param>
        public void Write(BinaryWriter w)
        {
            // The whole buffer is written as a single length-prefixed string, then the row count,
            // which Read restores in the same order.
            w.Write(recs_buffer.ToString());
            w.Write(recs_cnt);
        }
    }

    /// <summary>
    /// MedianAgg SQL CLR wrapper code.
    /// </summary>
    [Serializable]
    [SqlUserDefinedAggregate(
      Format.UserDefined,
  IsInvariantToDuplicates = false,
  IsInvariantToNulls = false,
  IsInvariantToOrder = false,
  MaxByteSize = -1)]
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential)]
    public struct MedianAgg : IBinarySerialize
    {
        private List<double> lst;

        /// <summary>
        /// Here we can do the initial things.
        /// </summary>
        public void Init()
        {
            lst = new List<double>();
        }

        /// <summary>
        /// Handles the accumulated values.
        /// </summary>
        public void Accumulate(SqlDouble rec_value)
        {
            // Check for DBNull.
            if (rec_value.IsNull == false)
            {
                // Fill values in array.
                lst.Add(rec_value.Value);
            }
        }

        /// <summary>
        /// Combines multiple Partial aggregations.
        /// </summary>
        /// <param name="Group"></param>
        public void Merge(MedianAgg Group)
        {
            // The other partial's values are appended after this one's. Terminate sorts them
            // before picking the median.
            lst.AddRange(Group.lst.ToArray());
        }

        /// <summary>
        /// Final step in aggregation. Runs on the accumulated types.
        /// </summary>
        /// <returns></returns>
        public SqlDouble Terminate()
        {
            int median_idx;

            // Is array empty.
            if (lst.Count == 0) return SqlDouble.Null;

            // The median needs the values in ascending order. Sorting happens here, once, so
            // Accumulate and Merge can add values in any order.
            lst.Sort();
            // For an odd count this is the middle index. For 1, 3, 5 the index is 1 and the result
            // is 3.
            median_idx = lst.Count / 2;

            if (lst.Count % 2 == 0)
            {
                // For an even count the two middle values are averaged. For 1, 3, 5, 7 the index
                // is 2 and the result is (5 + 3) / 2 = 4.
                return ((lst[median_idx] + lst[median_idx - 1]) / 2);
            }
            else
            {
                return lst[median_idx];
            }
        }

        /// <summary>
        /// Read data from serialized went in.
        /// </summary>
        /// <param name="r"></param>
        public void Read(BinaryReader r)
        {
            // First define length of list.
            int i = r.ReadInt32();
            // Allocate to save time when adding.
            lst = new List<double>(i);

            // Reads exactly the number of doubles that Write recorded in front of them.
            for (int n = 0; n < i; n++)
            {
                lst.Add(r.ReadDouble());
            }
        }

        /// <summary>
        /// Write data after serialization.
        /// </summary>
        /// <param name="w"></param>
        public void Write(BinaryWriter w)
        {
            // We write the count of elements to list, to make just one allocation on read.
            w.Write(lst.Count);

            foreach (double rec in lst) w.Write(rec);
        }
    }
