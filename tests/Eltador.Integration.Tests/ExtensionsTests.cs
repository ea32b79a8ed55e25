/*
 * Unit tests for the extension helpers, each driving them directly and asserting on results or
 * thrown exceptions. The helpers covered are min and max index over arrays, progress reporters
 * that rescale or transform values, ref access into dictionaries, semaphore scopes released by
 * Dispose, and Utf8JsonReader helpers that check the token kind. The JSON tests share
 * AssertThrowsInPlace, which checks that a failed read leaves the reader where it was.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Eltador.Integration.Extensions;

namespace Eltador.Integration.Tests;

public class ExtensionsTests
{
    /// <summary>
    /// The delegate takes the reader by ref, so the lambda advances the caller's reader rather than
    /// a copy. That lets AssertThrowsInPlace compare BytesConsumed afterwards.
    /// </summary>
    private delegate void ReaderAction(ref Utf8JsonReader reader);

    [Fact]
    public void MinAndMaxIndexKeepTheEarliestTie()
    {
        // Ties go to the first occurrence, and the result is (index, value). In {3,1,1} the
        // minimum 1 sits at indexes 1 and 2, giving (1, 1); in {2,5,5} the maximum gives (1, 5).
        Assert.Equal((1, 1), new[] { 3, 1, 1 }.MinIndex());
        Assert.Equal((1, 5), new[] { 2, 5, 5 }.MaxIndex());
        Assert.Throws<ArgumentException>(() => Array.Empty<int>().MinIndex());
        Assert.Throws<ArgumentException>(() => Array.Empty<int>().MaxIndex());
    }

    [Fact]
    public void RangeReportsAPartInsideItsRangeOfTheWhole()
    {
        var whole = new List<decimal>();
        // CreateRange(0.2, 0.6) maps the part's 0..1 onto 0.2..0.6 of the whole. So 0.5 becomes
        // 0.2 + 0.5 × 0.4 = 0.4, 0 gives 0.2 and 1 gives 0.6.
        IProgress<decimal> part = Progress.CreateSource<decimal>(whole.Add).CreateRange(0.2m, 0.6m);
        part.Report(0.5m);
        part.Report(0m);
        part.Report(1m);
        Assert.Equal([0.4m, 0.2m, 0.6m], whole);
    }

    [Fact]
    public void SourceAdaptersReportWhatTheirTransformOrActionGives()
    {
        var whole = new List<string>();
        IProgress<string> target = Progress.CreateSource<string>(whole.Add);
        target.CreateSource<string>(value => value.ToUpperInvariant()).Report("a");
        target.CreateSource<int, string>(value => $"#{value}").Report(2);
        // The transform overloads report the mapped value once. The action overloads hand the
        // action the target progress, so it may report nothing (the "dropped" case), several times
        // ("b" twice), or a converted value (3 becomes "xxx").
        target.CreateSource<string>((progress, value) => { }).Report("dropped");
        target.CreateSource<string>((progress, value) => { progress.Report(value); progress.Report(value); }).Report("b");
        target.CreateSource<int, string>((progress, value) => progress.Report(new string('x', value))).Report(3);
        Assert.Equal(["A", "#2", "b", "b", "xxx"], whole);
    }

    [Fact]
    public void DictionaryRefsWriteThroughAndMissingKeysGiveNullRefs()
    {
        var dictionary = new Dictionary<string, int>();
        ref int added = ref dictionary.GetValueRefOrAddDefault("a", out bool exists);
        Assert.False(exists);
        // The ref points at the stored slot, so writing through it changes the dictionary value:
        // 5, then +1 gives 6, then ×2 gives 12.
        added = 5;
        dictionary.GetValueRefOrAddDefault("a", out exists) += 1;
        Assert.True(exists);
        dictionary.GetValueRefOrNullRef("a") *= 2;
        Assert.Equal(12, dictionary["a"]);
        // A missing key yields a null ref instead of throwing or adding an entry, so callers must
        // test it with Unsafe.IsNullRef before use.
        Assert.True(Unsafe.IsNullRef(ref dictionary.GetValueRefOrNullRef("missing")));

        // The same ref helpers work through an alternate lookup keyed by ReadOnlySpan<char>,
        // reaching the string-keyed entries with span keys.
        Dictionary<string, int>.AlternateLookup<ReadOnlySpan<char>> lookup = dictionary.GetAlternateLookup<ReadOnlySpan<char>>();
        lookup.GetValueRefOrAddDefault("b".AsSpan(), out exists) = 3;
        Assert.False(exists);
        lookup.GetValueRefOrNullRef("a".AsSpan()) = 1;
        Assert.Equal(new Dictionary<string, int> { ["a"] = 1, ["b"] = 3 }, dictionary);
        Assert.True(Unsafe.IsNullRef(ref lookup.GetValueRefOrNullRef("missing".AsSpan())));
    }

    [Fact]
    public async Task ScopeHoldsTheSlotUntilDisposedOnce()
    {
        using var semaphore = new SemaphoreSlim(1, 1);
        // WaitScoped takes the only slot. Later waits with a zero timeout throw
        // OperationCanceledException rather than return false. A second Dispose of the scope
        // throws ObjectDisposedException, so the slot cannot be released twice.
        SemaphoreAccessScope scope = semaphore.WaitScoped();
        Assert.Equal(0, semaphore.CurrentCount);
        Assert.Throws<OperationCanceledException>(() => semaphore.WaitScoped(TimeSpan.Zero));
        await Assert.ThrowsAsync<OperationCanceledException>(() => semaphore.WaitScopedAsync(0));

        scope.Dispose();
        Assert.Equal(1, semaphore.CurrentCount);
        Assert.Throws<ObjectDisposedException>(scope.Dispose);

        using (await semaphore.WaitScopedAsync(CancellationToken.None))
        {
            Assert.Equal(0, semaphore.CurrentCount);
        }
        Assert.Equal(1, semaphore.CurrentCount);
    }

    [Fact]
    public void ReaderReadsASequenceOfValuesWithoutRead()
    {
        // After the first Read, each ReadX helper consumes its token and moves on, so the test
        // never calls Read again. ReadString also accepts a JSON null and returns null.
        var reader = new Utf8JsonReader("""[true, 2, "s", null, {"n": 7, "d": null}]"""u8);
        reader.Read();
        reader.ReadStartArray();
        Assert.True(reader.ReadBoolean());
        Assert.Equal(2, reader.ReadInt32());
        Assert.Equal("s", reader.ReadString());
        Assert.Null(reader.ReadString());
        reader.ReadStartObject();
        Assert.Equal("n", reader.ReadPropertyName());
        Assert.Equal(7, reader.ReadInt32());
        Assert.Equal("d", reader.ReadPropertyName());
        reader.ReadNull();
        // ReadExpected accepts any of the listed token types and returns the one it found, here
        // EndObject.
        Assert.Equal(JsonTokenType.EndObject, reader.ReadExpected([JsonTokenType.EndArray, JsonTokenType.EndObject]));
        reader.ReadEndArray();
    }

    [Fact]
    public void ReaderThrowsOnAWrongTokenWithoutAdvancing()
    {
        var reader = new Utf8JsonReader("""{"n": 7}"""u8);
        reader.Read();
        // Each helper facing StartObject while expecting something else throws
        // InvalidOperationException and leaves BytesConsumed unchanged, so the reader stays usable
        // after a failed check.
        AssertThrowsInPlace(ref reader, (ref Utf8JsonReader r) => r.ReadStartArray());
        AssertThrowsInPlace(ref reader, (ref Utf8JsonReader r) => r.ReadExpected([JsonTokenType.String, JsonTokenType.Null]));
        AssertThrowsInPlace(ref reader, (ref Utf8JsonReader r) => r.ReadPropertyName());
        AssertThrowsInPlace(ref reader, (ref Utf8JsonReader r) => r.ReadString());
        Assert.Equal(JsonTokenType.StartObject, reader.TokenType);
    }

    private static void AssertThrowsInPlace(ref Utf8JsonReader reader, ReaderAction action)
    {
        // The flag is tracked by hand because the action must run on the caller's reader through a
        // ref parameter.
        long consumed = reader.BytesConsumed;
        bool threw = false;
        try
        {
            action(ref reader);
        }
        catch (InvalidOperationException)
        {
            threw = true;
        }
        Assert.True(threw);
        Assert.Equal(consumed, reader.BytesConsumed);
    }
}
