/*
 * Tests for FileSystemObjectStorage on the real disk, each test in its own temporary folder that
 * Dispose removes. They check that objects are stored as <key>.json files that a fresh storage can
 * read. They cover how missing, corrupt and locked files behave, and show that failing factories
 * or updates leave the stored file alone. They also check that concurrent, cancelled or failing
 * calls on one key neither lose updates nor block later calls.
 */
using System.Text.Json;
using Eltador.FileSystem;
using Eltador.Integration.Storage;

namespace Eltador.Integration.Tests;

public sealed class StorageTests : IDisposable
{
    public record Point(int X, int Y);

    /// <summary>
    /// xUnit creates a new instance per test, so every test gets a fresh folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Each call builds a new storage over the same folder, so anything it reads must come from
    /// disk, not from an earlier instance.
    /// </summary>
    private FileSystemObjectStorage NewStorage() => new(_folder, new NativeFileSystemProvider());

    [Fact]
    public async Task ObjectsAreKeptAsJsonFilesThatANewStorageReads()
    {
        await NewStorage().SetAsync("point", new Point(1, 2));
        Assert.Equal("""{"X":1,"Y":2}""", File.ReadAllText(Path.Combine(_folder, "point.json")));
        Assert.Equal(new Point(1, 2), await NewStorage().GetAsync<Point>("point"));
    }

    [Fact]
    public async Task MissingKeysGetOrAddAddOrUpdateAndRemove()
    {
        var storage = NewStorage();
        // Only GetAsync throws on a missing key. GetOrDefault gives 0 and TryGet gives (false, 0).
        // GetOrAdd stores 1, so the later factory returning 2 is never used.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => storage.GetAsync<int>("n"));
        Assert.Equal(0, await storage.GetOrDefaultAsync<int>("n"));
        Assert.Equal((false, 0), await storage.TryGetAsync<int>("n"));
        Assert.Equal(1, await storage.GetOrAddAsync("n", 1));
        Assert.Equal(1, await storage.GetOrAddAsync("n", _ => 2));
        Assert.Equal((true, 1), await storage.TryGetAsync<int>("n"));

        // AddOrUpdate stores 5 when the key is missing and applies the update otherwise: 5 + 1 =
        // 6.
        Assert.Equal(5, await storage.AddOrUpdateAsync("m", 5, (v, _) => v + 1));
        Assert.Equal(6, await storage.AddOrUpdateAsync("m", 5, (v, _) => v + 1));
        Assert.True(await storage.RemoveAsync<int>("m"));
        Assert.False(File.Exists(Path.Combine(_folder, "m.json")));
        // RemoveAsync reports whether a value was removed; a second storage finds nothing left.
        Assert.False(await NewStorage().RemoveAsync<int>("m"));
    }

    [Fact]
    public async Task CorruptFileThrowsAndIsRemoved()
    {
        File.WriteAllText(Path.Combine(_folder, "bad.json"), "{not json");
        var storage = NewStorage();
        // A file that fails to deserialize makes GetAsync throw and is deleted, so GetOrAdd can
        // then store a fresh value under the same key.
        await Assert.ThrowsAnyAsync<JsonException>(() => storage.GetAsync<Point>("bad"));
        Assert.False(File.Exists(Path.Combine(_folder, "bad.json")));
        Assert.Equal(new Point(3, 4), await storage.GetOrAddAsync("bad", new Point(3, 4)));
    }

    [Fact]
    public async Task FailedReadsAndWritesOfAStoredKeyKeepItsFile()
    {
        await NewStorage().SetAsync("p", new Point(1, 2));
        var storage = NewStorage();
        // FileShare.None blocks the storage's read. The resulting IOException must not delete the
        // file the way the corrupt case does.
        using (new FileStream(Path.Combine(_folder, "p.json"), FileMode.Open, FileAccess.Read, FileShare.None))
        {
            await Assert.ThrowsAsync<IOException>(() => storage.GetAsync<Point>("p"));
        }
        Assert.Equal(new Point(1, 2), await storage.GetAsync<Point>("p"));
        // An update or factory that throws must leave the earlier file in place, which is checked
        // again through a new storage.
        await Assert.ThrowsAsync<InvalidOperationException>(() => storage.AddOrUpdateAsync<Point>("p", new Point(0, 0), (_, _) => throw new InvalidOperationException()));
        Assert.Equal(new Point(1, 2), await storage.GetAsync<Point>("p"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => storage.SetAsync<Point>("p", _ => throw new InvalidOperationException()));
        Assert.Equal(new Point(1, 2), await NewStorage().GetAsync<Point>("p"));
    }

    [Fact]
    public async Task ConcurrentAddOrUpdateCallsOnOneKeyAllCount()
    {
        var storage = NewStorage();
        // Twenty parallel calls, the first adding 1 and each other adding 1, must total 20, so no
        // update on the key may be lost.
        await Task.WhenAll(Enumerable.Range(0, 20).Select(_ => Task.Run(() => storage.AddOrUpdateAsync("count", 1, (v, _) => v + 1))));
        Assert.Equal(20, await NewStorage().GetAsync<int>("count"));
    }

    [Fact]
    public async Task KeyStillWorksAfterACancelledCall()
    {
        var storage = NewStorage();
        using var cancellation = new CancellationTokenSource();
        // The factory cancels its own token and throws. The next call must still get the key
        // rather than wait on it, and the 10-second limit catches a hang.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => storage.GetOrAddAsync("k", token =>
        {
            cancellation.Cancel();
            token.ThrowIfCancellationRequested();
            return 1;
        }, cancellation.Token));
        Assert.Equal(2, await Task.Run(() => storage.GetOrAddAsync("k", 2)).WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task WaitingCallsCompleteWhenTheHolderFailsAndRemovesTheEntry()
    {
        var storage = NewStorage();
        var failing = new TaskCompletionSource<int>();
        // The holder's factory awaits an unfinished task, so the other two calls wait on the key.
        // When it fails, they run in turn: adding stores 3 and reading finds it.
        var holder = storage.GetOrAddAsync("k", _ => failing.Task);
        var adding = storage.GetOrAddAsync("k", 3);
        var reading = storage.TryGetAsync<int>("k");
        failing.SetException(new InvalidOperationException());
        await Assert.ThrowsAsync<InvalidOperationException>(() => holder);
        Assert.Equal(3, await adding.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal((true, 3), await reading.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task OverlappingRemoveAndTryGetCallsOnOneKeyEndWithoutError()
    {
        // The test host keeps a pool thread busy; more threads make the tasks really overlap.
        ThreadPool.SetMinThreads(8, 8);
        var storage = NewStorage();
        // Four tasks remove and four read the same key 20000 times each. The test passes if all
        // finish within 30 seconds without throwing.
        await Task.WhenAll(Enumerable.Range(0, 8).Select(i => Task.Run(async () =>
        {
            for (int n = 0; n < 20000; n++)
            {
                if (i % 2 == 0) await storage.RemoveAsync<int>("busy");
                else await storage.TryGetAsync<int>("busy");
            }
        }))).WaitAsync(TimeSpan.FromSeconds(30));
    }
}
