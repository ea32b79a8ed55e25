/*
 * Keeps one JSON file per key under a storage directory, plus a map of per-key entries that cache
 * each value in memory and act as that key's lock. Each get, add, set and remove obtains its entry
 * from EnsureEntryAsync already locked; reads go through LoadEntryAsync, which deserializes the
 * file only for an entry just added to the map, and writes go through SaveEntryAsync, which writes
 * a temporary file and moves it over the key's file. A failure while holding an entry sends it to
 * RemoveEntryAsync, which takes it out of the map and disposes it, waking waiting callers so they
 * retry the lookup. After a successful call the entry stays in the map, and later calls use its
 * cached content instead of the file.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;

using Eltador.FileSystem;
using Eltador.Integration.Extensions;

namespace Eltador.Integration.Storage;

public sealed class FileSystemObjectStorage : IObjectStorage, IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Per-key state kept in the map. Its semaphore serves as the key's lock: whoever holds it may
    /// read and change State and Content, and may save or remove the entry.
    /// </summary>
    private class StorageEntry<TContent> : IDisposable
    {
        public required String Key { get; init; }

        public required String Path { get; init; }

        public StorageEntryState State { get; set; }

        public TContent? Content { get; set; }

        /// <summary>
        /// Starts at count 0 with a maximum of 1, so the caller that creates the entry already
        /// holds it, and EnsureEntryAsync can return a new entry without calling LockAsync. It is
        /// null once the entry is disposed.
        /// </summary>
        private SemaphoreSlim? _semaphore = new(0, 1);

        /// <summary>
        /// Throws ObjectDisposedException once the entry has been disposed, also to a call that was
        /// already waiting. EnsureEntryAsync catches that and retries the lookup.
        /// </summary>
        public async ValueTask LockAsync(CancellationToken cancellationToken = default)
        {
            // Read once so that the check and the wait below use the same instance even if Dispose
            // clears the field meanwhile.
            SemaphoreSlim? semaphore = Volatile.Read(ref _semaphore);
                   
            if (semaphore == null)
            {
                throw new ObjectDisposedException(nameof(SemaphoreSlim));
            }

            // Takes a free lock without awaiting; only a held lock leads to the asynchronous wait.
            // An already cancelled token throws OperationCanceledException here, and the lock is
            // not taken.
            if (!semaphore.Wait(0, cancellationToken))
            {
                await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            }

            if (Volatile.Read(ref _semaphore) == null)
            {
                // Woken by Dispose: the lock is handed on, so the next waiter wakes and throws too.
                semaphore.Release();
                throw new ObjectDisposedException(nameof(SemaphoreSlim));
            }
        }

        /// <summary>
        /// A removed entry has no semaphore and is ignored, because it needs no unlocking.
        /// </summary>
        public void Release()
        {
            Volatile.Read(ref _semaphore)?.Release();
        }

        public void Dispose()
        {
            // Exchange makes disposal happen once, and later LockAsync calls see null and throw.
            // The semaphore is released, not disposed, because disposing does not wake waiters.
            Interlocked.Exchange(ref _semaphore, null)?.Release();
            State = StorageEntryState.Disposed;
            Content = default;
        }
    }

    /// <summary>
    /// Default means no value is known for the key, neither set nor read from a file. Value means
    /// Content holds the key's value, which may be null when a null was stored or the file held
    /// JSON null. Disposed means the entry has left the map and must not be used.
    /// </summary>
    private enum StorageEntryState
    {
        Default = 0,
        Value = 1,
        Disposed = 2
    }

    /// <summary>
    /// Guards only _entryMap; it is never held while waiting on an entry's lock or while files are
    /// read or written.
    /// </summary>
    private readonly SemaphoreSlim _entryMapLock = new (1, 1);
    /// <summary>
    /// Values are StorageEntry&lt;TContent&gt; of whatever content type each key's entry was
    /// created with, so the map is typed as Object?. A key must keep one TContent: EnsureEntryAsync
    /// casts the stored entry and throws InvalidCastException otherwise, with the map lock still
    /// released by its finally.
    /// </summary>
    private readonly Dictionary<String, Object?> _entryMap = [];
    private readonly JsonSerializerOptions _serializerOptions;
    private readonly IFileSystemProvider _fileSystemProvider;
    private readonly String _storagePath;

    public FileSystemObjectStorage(String storagePath, IFileSystemProvider fileSystemProvider, JsonSerializerOptions? serializerOptions = null)
    {
        // Without options, JsonSerializerOptions.Default is used for both reading and writing, so
        // files are read back with the same settings they were written with.
        _serializerOptions = serializerOptions ?? JsonSerializerOptions.Default;
        _fileSystemProvider = fileSystemProvider;
        _storagePath = storagePath;
        fileSystemProvider.CreateDirectory(storagePath);
    }

    /// <summary>
    /// Throws KeyNotFoundException when the key has neither a stored value nor a file. The lookup
    /// still leaves a Default entry in the map, so a later call for that key skips the file check
    /// and sees Default again until a value is set.
    /// </summary>
    public async Task<TContent> GetAsync<TContent>(String key, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            if (entry.State != StorageEntryState.Value)
            {
                throw new KeyNotFoundException();
            }

            // Content may still be null when the stored value itself was null; State, not Content,
            // decides whether the key has a value.
            return entry.Content!;
        }
        finally
        {
            // Runs even when KeyNotFoundException is thrown, so the Default entry left in the map
            // does not block later calls on the key.
            entry.Release();
        }
    }

    /// <summary>
    /// Returns default(TContent) both for a missing key and for a stored null; TryGetAsync tells
    /// these two apart.
    /// </summary>
    public async Task<TContent?> GetOrDefaultAsync<TContent>(String key, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            return entry.Content;
        }
        finally
        {
            entry.Release();
        }
    }

    /// <summary>
    /// The flag is true only in the Value state, so (true, null) means a stored null and (false,
    /// default) a missing key.
    /// </summary>
    public async Task<(Boolean, TContent?)> TryGetAsync<TContent>(String key, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            return (entry.State == StorageEntryState.Value, entry.Content);
        }
        finally
        {
            entry.Release();
        }
    }

    /// <summary>
    /// Stores content only when the key has no value yet; an existing value is returned and content
    /// is ignored. The save happens while the key is locked, so concurrent callers for the same key
    /// wait and then return the value this call stored.
    /// </summary>
    [OverloadResolutionPriority(0)]
    public async Task<TContent> GetOrAddAsync<TContent>(String key, TContent content, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            switch (entry.State)
            {
                case StorageEntryState.Default:
                {
                    // If saving fails, the catch drops the entry, so no unsaved value is left in
                    // memory for later calls.
                    entry.State = StorageEntryState.Value;
                    entry.Content = content;
                    await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
                    goto case StorageEntryState.Value;
                }
                case StorageEntryState.Value:
                {
                    return entry.Content!;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        catch
        {
            // Removes the entry without deleting the file, so whatever file is already on disk is
            // kept and read again by the next call. Cancellation of the caller's token, from the
            // factory or from SaveEntryAsync, also leads here.
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Runs even after removal. Release then meets a disposed entry and does nothing.
            entry.Release();
        }
    }

    /// <summary>
    /// The factory runs only when the key has no value, and it runs under the key's lock, so two
    /// concurrent callers for one key do not both run it: the waiting one finds the Value state and
    /// returns the stored content. If the factory throws, the entry is removed and a waiting caller
    /// retries with a new entry and runs its own factory.
    /// </summary>
    [OverloadResolutionPriority(1)]
    public async Task<TContent> GetOrAddAsync<TContent>(String key, Func<CancellationToken, TContent> factory, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            switch (entry.State)
            {
                case StorageEntryState.Default:
                {
                    // State becomes Value before the factory runs; if the factory throws, the
                    // catch removes the entry, so no other caller ever sees a Value state without
                    // content.
                    entry.State = StorageEntryState.Value;
                    entry.Content = factory(cancellationToken);
                    await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
                    goto case StorageEntryState.Value;
                }
                case StorageEntryState.Value:
                {
                    return entry.Content!;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    /// <summary>
    /// Priorities rank the overloads when more than one applies. Example: a lambda returning
    /// Task&lt;int&gt; fits both Func&lt;CancellationToken, TContent&gt; with TContent =
    /// Task&lt;int&gt; and Func&lt;CancellationToken, Task&lt;TContent&gt;&gt; with TContent = int;
    /// priority 2 beats 1, so the Task is awaited and the int is stored instead of the Task itself.
    /// </summary>
    [OverloadResolutionPriority(2)]
    public async Task<TContent> GetOrAddAsync<TContent>(String key, Func<CancellationToken, Task<TContent>> factory, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            switch (entry.State)
            {
                case StorageEntryState.Default:
                {
                    entry.State = StorageEntryState.Value;
                    // The awaited factory keeps the key locked for its whole run, so a slow
                    // factory delays every other call on this key but none on other keys.
                    entry.Content = await factory(cancellationToken).ConfigureAwait(false);
                    await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
                    goto case StorageEntryState.Value;
                }
                case StorageEntryState.Value:
                {
                    return entry.Content!;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    [OverloadResolutionPriority(3)]
    public async Task<TContent> GetOrAddAsync<TWith, TContent>(String key, TWith with, Func<TWith, CancellationToken, TContent> factory, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            switch (entry.State)
            {
                case StorageEntryState.Default:
                {
                    entry.State = StorageEntryState.Value;
                    entry.Content = factory(with, cancellationToken);
                    await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
                    goto case StorageEntryState.Value;
                }
                case StorageEntryState.Value:
                {
                    return entry.Content!;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    [OverloadResolutionPriority(4)]
    public async Task<TContent> GetOrAddAsync<TWith, TContent>(String key, TWith with, Func<TWith, CancellationToken, Task<TContent>> factory, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            switch (entry.State)
            {
                case StorageEntryState.Default:
                {
                    entry.State = StorageEntryState.Value;
                    entry.Content = await factory(with, cancellationToken).ConfigureAwait(false);
                    await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
                    goto case StorageEntryState.Value;
                }
                case StorageEntryState.Value:
                {
                    return entry.Content!;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    /// <summary>
    /// Stores content when the key has no value, otherwise replaces the value with updateFactory's
    /// result, and saves in both cases. Example: with 5 stored and updateFactory (old, _) =&gt; old
    /// + 1, the file is rewritten with 6 and 6 is returned.
    /// </summary>
    [OverloadResolutionPriority(0)]
    public async Task<TContent> AddOrUpdateAsync<TContent>(String key, TContent content, Func<TContent?, CancellationToken, TContent> updateFactory, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            switch (entry.State)
            {
                case StorageEntryState.Default:
                {
                    entry.State = StorageEntryState.Value;
                    entry.Content = content;
                    break;
                }
                case StorageEntryState.Value:
                {
                    // updateFactory receives the cached value, which may be null for a stored
                    // null, and runs under the key's lock, so updates on one key apply one after
                    // another without losing any.
                    entry.Content = updateFactory(entry.Content, cancellationToken);
                    break;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
            // Both branches end here, so the file is rewritten even when updateFactory returns the
            // old value unchanged.
            await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            return entry.Content!;
        }
        catch
        {
            // A failing updateFactory or save drops the entry without touching the file: with 5
            // saved and updateFactory throwing, the next call reloads 5 from disk.
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    [OverloadResolutionPriority(1)]
    public async Task<TContent> AddOrUpdateAsync<TContent>(String key, Func<CancellationToken, TContent> addFactory, Func<TContent?, CancellationToken, TContent> updateFactory, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            switch (entry.State)
            {
                case StorageEntryState.Default:
                {
                    entry.State = StorageEntryState.Value;
                    entry.Content = addFactory(cancellationToken);
                    break;
                }
                case StorageEntryState.Value:
                {
                    entry.Content = updateFactory(entry.Content, cancellationToken);
                    break;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
            await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            return entry.Content!;
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    /// <summary>
    /// Priority 2 over 1 makes lambdas returning Task bind here and be awaited, rather than storing
    /// the Task itself as the content.
    /// </summary>
    [OverloadResolutionPriority(2)]
    public async Task<TContent> AddOrUpdateAsync<TContent>(String key, Func<CancellationToken, Task<TContent>> addFactory, Func<TContent?, CancellationToken, Task<TContent>> updateFactory, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            switch (entry.State)
            {
                case StorageEntryState.Default:
                {
                    entry.State = StorageEntryState.Value;
                    entry.Content = await addFactory(cancellationToken).ConfigureAwait(false);
                    break;
                }
                case StorageEntryState.Value:
                {
                    entry.Content = await updateFactory(entry.Content, cancellationToken).ConfigureAwait(false);
                    break;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
            await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            return entry.Content!;
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    [OverloadResolutionPriority(3)]
    public async Task<TContent> AddOrUpdateAsync<TWith, TContent>(String key, TWith with, Func<TWith, CancellationToken, TContent> addFactory, Func<TContent?, TWith, CancellationToken, TContent> updateFactory, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            switch (entry.State)
            {
                case StorageEntryState.Default:
                {
                    entry.State = StorageEntryState.Value;
                    entry.Content = addFactory(with, cancellationToken);
                    break;
                }
                case StorageEntryState.Value:
                {
                    entry.Content = updateFactory(entry.Content, with, cancellationToken);
                    break;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
            await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            return entry.Content!;
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    [OverloadResolutionPriority(4)]
    public async Task<TContent> AddOrUpdateAsync<TWith, TContent>(String key, TWith with, Func<TWith, CancellationToken, Task<TContent>> addFactory, Func<TContent?, TWith, CancellationToken, Task<TContent>> updateFactory, CancellationToken cancellationToken = default)
    {
        StorageEntry<TContent> entry = await LoadEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            switch (entry.State)
            {
                case StorageEntryState.Default:
                {
                    entry.State = StorageEntryState.Value;
                    entry.Content = await addFactory(with, cancellationToken).ConfigureAwait(false);
                    break;
                }
                case StorageEntryState.Value:
                {
                    entry.Content = await updateFactory(entry.Content, with, cancellationToken).ConfigureAwait(false);
                    break;
                }
                default:
                {
                    throw new ArgumentOutOfRangeException();
                }
            }
            await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            return entry.Content!;
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    /// <summary>
    /// Overwrites without reading the key's file: it uses EnsureEntryAsync, not LoadEntryAsync, so
    /// an existing file is replaced whether or not it could be parsed, and the existed flag is not
    /// needed.
    /// </summary>
    [OverloadResolutionPriority(0)]
    public async Task<TContent> SetAsync<TContent>(String key, TContent content, CancellationToken cancellationToken = default)
    {
        (StorageEntry<TContent> entry, _) = await EnsureEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            entry.State = StorageEntryState.Value;
            entry.Content = content;
            await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            return entry.Content!;
        }
        catch
        {
            // A failing factory or serialization leaves the file as it was, so after a failed set
            // later reads see the value saved before it.
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    [OverloadResolutionPriority(1)]
    public async Task<TContent> SetAsync<TContent>(String key, Func<CancellationToken, TContent> factory, CancellationToken cancellationToken = default)
    {
        (StorageEntry<TContent> entry, _) = await EnsureEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            entry.State = StorageEntryState.Value;
            entry.Content = factory(cancellationToken);
            await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            return entry.Content!;
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    [OverloadResolutionPriority(2)]
    public async Task<TContent> SetAsync<TContent>(String key, Func<CancellationToken, Task<TContent>> factory, CancellationToken cancellationToken = default)
    {
        (StorageEntry<TContent> entry, _) = await EnsureEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            entry.State = StorageEntryState.Value;
            entry.Content = await factory(cancellationToken).ConfigureAwait(false);
            await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            return entry.Content!;
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    [OverloadResolutionPriority(3)]
    public async Task<TContent> SetAsync<TWith, TContent>(String key, TWith with, Func<TWith, CancellationToken, TContent> factory, CancellationToken cancellationToken = default)
    {
        (StorageEntry<TContent> entry, _) = await EnsureEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            entry.State = StorageEntryState.Value;
            entry.Content = factory(with, cancellationToken);
            await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            return entry.Content!;
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    [OverloadResolutionPriority(4)]
    public async Task<TContent> SetAsync<TWith, TContent>(String key, TWith with, Func<TWith, CancellationToken, Task<TContent>> factory, CancellationToken cancellationToken = default)
    {
        (StorageEntry<TContent> entry, _) = await EnsureEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        try
        {
            entry.State = StorageEntryState.Value;
            entry.Content = await factory(with, cancellationToken).ConfigureAwait(false);
            await SaveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            return entry.Content!;
        }
        catch
        {
            await RemoveEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            throw;
        }
        finally
        {
            entry.Release();
        }
    }

    /// <summary>
    /// Returns true when the key had a value in memory or a file on disk, and deletes that file.
    /// Example: with key1.json on disk and no entry yet, the new entry is Default, the file check
    /// finds the file, and the call deletes it and returns true without reading it.
    /// </summary>
    public async Task<Boolean> RemoveAsync<TContent>(String key, CancellationToken cancellationToken = default)
    {
        // The entry comes back locked; RemoveEntryAsync disposes it, which releases its semaphore,
        // so no finally is needed here.
        StorageEntry<TContent> entry = (await EnsureEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false)).Item1;
        return await RemoveEntryAsync(entry, cancellationToken, deleteFile: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the key's entry with its lock held by the caller, plus whether the entry was already
    /// in the map. An existing entry is awaited outside the map lock; a new one is created already
    /// locked. The loop repeats only when the found entry was disposed during the wait;
    /// RemoveEntryAsync takes an entry out of the map before disposing it, so the next pass finds a
    /// newer entry or creates one.
    /// </summary>
    private async Task<(StorageEntry<TContent>, Boolean)> EnsureEntryAsync<TContent>(String key, CancellationToken cancellationToken = default)
    {
        while (true)
        {
            await _entryMapLock.WaitAsync(cancellationToken).ConfigureAwait(false);

            // Tracks whether the finally still owes a release of the map lock; it turns false once
            // the lock is released early below, so the lock is never released twice.
            Boolean hasLock = true;

            try
            {
                // value refers to the map's slot for key; writing through it below stores a new
                // entry without a second lookup, and it is used only while the map lock is held.
                ref Object? value = ref _entryMap.GetValueRefOrAddDefault(key, out Boolean exists);

                if (exists)
                {
                    // The map lock is dropped before waiting on the entry lock. Holding it while
                    // waiting would block every other key behind one busy key.
                    // The entry is read first, while a removal cannot clear the slot.
                    StorageEntry<TContent> entry = (StorageEntry<TContent>) value!;
                    _entryMapLock.Release();
                    hasLock = false;
                    try
                    {
                        // A cancelled wait throws OperationCanceledException out of the loop with
                        // neither lock held, so the caller has nothing to release.
                        await entry.LockAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (ObjectDisposedException)
                    {
                        continue;
                    }
                    return (entry, true);
                }
                else
                {
                    StorageEntry<TContent> entry = new()
                    {
                        Key = key,
                        Path = GetStoragePath(key),
                        State = StorageEntryState.Default,
                        Content = default
                    };
                    value = entry;
                    return (entry, false);
                }
            }
            finally
            {
                if (hasLock)
                {
                    _entryMapLock.Release();
                }
            }
        }
    }

    /// <summary>
    /// Returns the entry locked by the caller. The file is read only for an entry that this call
    /// added to the map and whose file exists. Otherwise the entry is returned as found.
    /// </summary>
    private async Task<StorageEntry<TContent>> LoadEntryAsync<TContent>(String key, CancellationToken cancellationToken = default)
    {
        (StorageEntry<TContent> entry, Boolean exists) = await EnsureEntryAsync<TContent>(key, cancellationToken).ConfigureAwait(false);

        // Example: a second GetAsync on a loaded key has exists true and returns the cached
        // content; a first call for a key with no file returns the entry in Default, which
        // GetAsync turns into KeyNotFoundException.
        if (exists || !_fileSystemProvider.Exists(entry.Path))
        {
            return entry;
        }

        try
        {
            Stream stream = _fileSystemProvider.OpenRead(entry.Path);
            await using (stream.ConfigureAwait(false))
            {
                entry.State = StorageEntryState.Value;
                entry.Content = await JsonSerializer.DeserializeAsync<TContent>(stream, _serializerOptions, cancellationToken).ConfigureAwait(false);
                return entry;
            }
        }
        catch (Exception exception)
        {
            // A corrupt file is deleted along with the entry, then the error is rethrown. After
            // any other failure, such as a cancelled or failed read, the file is kept for the next
            // call to read again.
            await RemoveEntryAsync(entry, cancellationToken, exception is JsonException).ConfigureAwait(false);
            // By now the entry has been disposed, so the caller receives no entry and has nothing
            // to release.
            throw;
        }
    }

    /// <summary>
    /// Deletes the key's file only when deleteFile is set. A failed call leaves it out, so the
    /// entry leaves the map but the last saved value stays on disk.
    /// </summary>
    private async Task<Boolean> RemoveEntryAsync<TContent>(StorageEntry<TContent> entry, CancellationToken cancellationToken, Boolean deleteFile = false)
    {
        try
        {
            // Counts as existing if a value is held in memory or a file is on disk; checking the
            // state first skips the file check for loaded entries. This flag is what RemoveAsync
            // returns.
            Boolean exists = entry.State == StorageEntryState.Value || _fileSystemProvider.Exists(entry.Path);
            entry.State = StorageEntryState.Disposed;
            entry.Content = default;

            if (exists && deleteFile)
            {
                _fileSystemProvider.Delete(entry.Path);
            }

            // Not the caller's token: the entry must always leave the map before the finally
            // disposes it, even when the caller has already been cancelled.
            await _entryMapLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Removes by key: while this caller holds the entry, no other entry can be under
                // the same key, since EnsureEntryAsync creates one only when the key is absent.
                _entryMap.Remove(entry.Key);
            }
            finally
            {
                _entryMapLock.Release();
            }

            return exists;
        }
        finally
        {
            // Disposing is what wakes waiters, one after another: their LockAsync throws
            // ObjectDisposedException, and they retry through EnsureEntryAsync.
            entry.Dispose();
        }
    }

    private async Task SaveEntryAsync<TContent>(StorageEntry<TContent> entry, CancellationToken cancellationToken)
    {
        // Example: a path ending in key1.json gives key1.tmp, and a key a.b gives a.b.json and
        // a.b.tmp, since only the last extension is replaced.
        String tempPath = Path.ChangeExtension(entry.Path, ".tmp"); 
        Stream stream = _fileSystemProvider.OpenWrite(tempPath);
        await using (stream.ConfigureAwait(false))
        {
            // The value is fully written to the temporary file before the key's file is touched,
            // so a failed or cancelled serialization leaves the previous file as it was.
            await JsonSerializer.SerializeAsync(stream, entry.Content, _serializerOptions, cancellationToken).ConfigureAwait(false);
        }
        _fileSystemProvider.Delete(entry.Path);
        _fileSystemProvider.Move(tempPath, entry.Path);
    }

    /// <summary>
    /// Example: with storage path data and key user1, Path.Combine yields data/user1.json where /
    /// is the separator.
    /// </summary>
    private String GetStoragePath(String key, String extension = ".json")
    {
        return Path.Combine(_storagePath, key + extension);
    }

    public void Dispose()
    {
    }

    public ValueTask DisposeAsync()
    {
        return ValueTask.CompletedTask;
    }
}
