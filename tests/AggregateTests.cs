using System;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using Xunit;

// Jobs 1-7, run as SQL Server runs an aggregate: Init, Accumulate once a row, Terminate; and Merge,
// Write and Read, which SQL Server calls to join and to save partial results.
public class AggregateTests
{
    private static object Call(object aggregate, string method, params object[] args) =>
        aggregate.GetType().GetMethod(method).Invoke(aggregate, args);

    // Accumulates each row, a value or an object[] of values, turned into the parameters' Sql types.
    private static object Feed(object aggregate, params object[] rows)
    {
        var types = aggregate.GetType().GetMethod("Accumulate").GetParameters().Select(p => p.ParameterType).ToArray();
        // A bare value is a one-argument row, and NULL becomes the parameter type's Null.
        foreach (var row in rows)
            Call(aggregate, "Accumulate", (row as object[] ?? new[] { row }).Select((value, i) =>
                value == null ? types[i].GetField("Null").GetValue(null) : Activator.CreateInstance(types[i], value)).ToArray());
        return aggregate;
    }

    private static object Group(Type type, params object[] rows)
    {
        var aggregate = Activator.CreateInstance(type);
        // Init runs on a fresh instance before any row.
        Call(aggregate, "Init");
        return Feed(aggregate, rows);
    }

    private static object Terminate(object aggregate)
    {
        var result = (INullable)Call(aggregate, "Terminate");
        // Unwraps the Sql value so that results compare with plain values. A Sql Null becomes
        // null.
        return result.IsNull ? null : result.GetType().GetProperty("Value").GetValue(result);
    }

    private static object Result(Type type, params object[] rows) => Terminate(Group(type, rows));

    [Fact]
    public void NthAggCountsNullRowsAsPositions()
    {
        // A NULL first row still takes position 1, so position 3 is 'c'.
        Assert.Equal("c", Result(typeof(NthAgg), new object[] { null, 3L }, new object[] { "b", 3L }, new object[] { "c", 3L }));
    }

    [Fact]
    public void FirstAggTakesTheFirstRowEvenWhenItIsNull()
    {
        Assert.Equal("a", Result(typeof(FirstAgg), "a", "b"));
        // A NULL first row wins over the later 'b'.
        Assert.Null(Result(typeof(FirstAgg), null, "b"));
        // A value holding a comma comes back whole.
        foreach (var type in new[] { typeof(FirstAgg), typeof(First) })
            Assert.Equal("a,b", Result(type, "a,b", "c"));
    }

    [Fact]
    public void LastAggTakesTheLastValue()
    {
        Assert.Equal("b", Result(typeof(LastAgg), "a", "b", null));
        foreach (var type in new[] { typeof(LastAgg), typeof(Last) })
            Assert.Equal("b,c", Result(type, "a", "b,c"));
    }

    [Fact]
    public void RangeAggGivesMaxMinusMin()
    {
        Assert.Equal(11.0, Result(typeof(RangeAgg), 4.0, -2.0, 9.0));
    }

    [Fact]
    public void ListAggJoinsQualifiedValues()
    {
        // The NULL row adds no item, and each value is wrapped in the qualifier.
        Assert.Equal("'a';'b'", Result(typeof(ListAgg), new object[] { "a", ";", "'" }, new object[] { null, ";", "'" }, new object[] { "b", ";", "'" }));
        // A NULL delimiter and a NULL qualifier give a bare comma join.
        Assert.Equal("a,b", Result(typeof(ListAgg), new object[] { "a", null, null }, new object[] { "b", null, null }));
        // The delimiter is used as given, space included.
        Assert.Equal("a, b", Result(typeof(ListAgg), new object[] { "a", ", ", null }, new object[] { "b", ", ", null }));
    }

    [Fact]
    public void ModeAggGivesTheMostFrequentValueAndNullOnATie()
    {
        Assert.Equal("b", Result(typeof(ModeAgg), "b", "a", "b"));
        // 'a' and 'b' occur twice each, a tie, so the result is NULL.
        Assert.Null(Result(typeof(ModeAgg), "a", "b", "b", "a"));
        Assert.Equal("a,b", Result(typeof(ModeAgg), "a,b", "c", "a,b"));
    }

    [Fact]
    public void MedianAggTakesTheMiddleOrTheMeanOfTheTwoMiddleValues()
    {
        Assert.Equal(3.0, Result(typeof(MedianAgg), 5.0, 1.0, 3.0));
        // Sorted, the rows are 1, 3, 5, 7, so the median is (3 + 5) / 2 = 4.
        Assert.Equal(4.0, Result(typeof(MedianAgg), 7.0, 1.0, 5.0, 3.0));
    }

    [Fact]
    public void EmptyOrAllNullGroupsGiveNull()
    {
        foreach (var type in new[] { typeof(NthAgg), typeof(Nth), typeof(FirstAgg), typeof(First), typeof(LastAgg), typeof(Last),
            typeof(RangeAgg), typeof(ListAgg), typeof(ModeAgg), typeof(MedianAgg), typeof(Median) })
        {
            Assert.Null(Result(type));
            // This is one row whose every argument is NULL.
            Assert.Null(Result(type, (object)new object[type.GetMethod("Accumulate").GetParameters().Length]));
        }
    }

    private static readonly object[] Letters = { "x", "z", "z" };
    private static readonly object[] Numbers = { 1.0, 3.0, 5.0, 7.0 };
    private static readonly object[] Listed = { new object[] { "x", ";", "'" }, new object[] { "y", ";", "'" } };
    /// <summary>
    /// With the split at two rows, position 2 falls in the first half, so Merge must keep it.
    /// </summary>
    private static readonly object[] Second = { new object[] { "a", 2L }, new object[] { "b", 2L }, new object[] { "c", 2L }, new object[] { "d", 2L } };

    public static TheoryData<Type, object[]> Mergeable = new TheoryData<Type, object[]>
    {
        { typeof(FirstAgg), Letters }, { typeof(First), Letters }, { typeof(LastAgg), Letters }, { typeof(Last), Letters },
        { typeof(ModeAgg), Letters }, { typeof(ListAgg), Listed }, { typeof(NthAgg), Second }, { typeof(Nth), Second },
        { typeof(RangeAgg), Numbers }, { typeof(MedianAgg), Numbers }, { typeof(Median), Numbers },
    };

    [Theory]
    [MemberData(nameof(Mergeable))]
    public void MergeOfTwoPartialsGivesWhatOneGroupGives(Type type, object[] rows)
    {
        var partial = Group(type, rows.Take(rows.Length / 2).ToArray());
        // The later rows merge into the aggregate of the earlier ones, so order-bound aggregates
        // must keep the receiver's rows first.
        Call(partial, "Merge", Group(type, rows.Skip(rows.Length / 2).ToArray()));
        Assert.Equal(Result(type, rows), Terminate(partial));
    }

    /// <summary>
    /// FirstAgg must keep a NULL first row across Write and Read, or the result would become 'b'.
    /// </summary>
    private static readonly object[] NullFirst = { null, "b", "c" };
    /// <summary>
    /// Position 3 is reached only after the Read, so the saved state must carry the count of rows
    /// seen.
    /// </summary>
    private static readonly object[] Third = { new object[] { "a", 3L }, new object[] { "b", 3L }, new object[] { "c", 3L }, new object[] { "d", 3L } };

    public static TheoryData<Type, object[]> Serializable = new TheoryData<Type, object[]>
    {
        { typeof(NthAgg), Third }, { typeof(Nth), Third }, { typeof(FirstAgg), NullFirst }, { typeof(First), NullFirst },
        { typeof(LastAgg), Letters }, { typeof(Last), Letters }, { typeof(ModeAgg), Letters }, { typeof(ListAgg), Listed },
        { typeof(RangeAgg), Numbers }, { typeof(MedianAgg), Numbers }, { typeof(Median), Numbers },
    };

    [Theory]
    [MemberData(nameof(Serializable))]
    public void WriteThenReadKeepsTheStateMidGroup(Type type, object[] rows)
    {
        var saved = new MemoryStream();
        Call(Group(type, rows.Take(rows.Length / 2).ToArray()), "Write", new BinaryWriter(saved));
        // Rewinds so that Read starts at the first byte Write put out.
        saved.Position = 0;
        // Read fills a new instance that never had Init.
        var restored = Activator.CreateInstance(type);
        Call(restored, "Read", new BinaryReader(saved));
        Assert.Equal(Result(type, rows), Terminate(Feed(restored, rows.Skip(rows.Length / 2).ToArray())));
    }
}
