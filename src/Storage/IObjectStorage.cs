using System.Runtime.CompilerServices;

namespace Eltador.Integration.Storage;

/// <summary>
/// An async key-value store for typed content; the caller owns the store and must dispose it,
/// synchronously or asynchronously.
/// </summary>
public interface IObjectStorage : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Unlike GetOrDefaultAsync and TryGetAsync, this overload has no way to signal a missing key
    /// in its return type.
    /// </summary>
    Task<TContent> GetAsync<TContent>(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the default of TContent when the key is absent, so for value types a missing key and
    /// a stored default value look the same.
    /// </summary>
    Task<TContent?> GetOrDefaultAsync<TContent>(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// The success flag separates a missing key from stored content that happens to be null or
    /// default.
    /// </summary>
    Task<(bool success, TContent? content)> TryGetAsync<TContent>(string key, CancellationToken cancellationToken = default);
    #region GetOrAdd

    /// <summary>
    /// Gets the value for the <paramref name="key"/> if it exists, otherwise
    /// adds the provided <paramref name="content"/> and returns that value.
    /// </summary>
    /// <param name="key">The key to get or add the content for.</param>
    /// <param name="content">The content to add if needed.</param>
    /// <param name="cancellationToken">A token to cancel this request.</param>
    /// <typeparam name="TContent">The type of the content.</typeparam>
    /// <remarks>
    /// This method is atomic using an optimistic concurrency pattern.
    /// </remarks>
    [OverloadResolutionPriority(0)] Task<TContent> GetOrAddAsync<TContent>(string key, TContent content, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrAddAsync{TContent}(string,TContent,System.Threading.CancellationToken)"/>
    /// <summary>
    /// If a <paramref name="factory"/> is set, it will be called if the key
    /// does not exist to generate the content.
    /// </summary>
    /// <param name="factory">
    /// A synchronous factory function that is called if the key does not
    /// exist.
    /// </param>
    [OverloadResolutionPriority(1)] Task<TContent> GetOrAddAsync<TContent>(string key, Func<CancellationToken, TContent> factory, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrAddAsync{TContent}(string,System.Func{System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/>
    /// <summary>
    /// If a <paramref name="factory"/> is set, it will be called if the key
    /// does not exist to generate the content.
    /// </summary>
    /// <param name="factory">
    /// An asynchronous factory function that is called if the key does not
    /// exist.
    /// </param>
    [OverloadResolutionPriority(2)] Task<TContent> GetOrAddAsync<TContent>(string key, Func<CancellationToken, Task<TContent>> factory, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrAddAsync{TContent}(string,System.Func{System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/>
    /// <summary>
    /// If a <paramref name="factory"/> is set, it will be called if the key
    /// does not exist to generate the content.
    /// </summary>
    /// <param name="with">
    /// A context object that is provided to the <paramref name="factory"/>.
    /// </param>
    /// <param name="factory">
    /// A synchronous factory function that is called if the key does not
    /// exist.
    /// </param>
    /// <typeparam name="TWith">The type of the context object.</typeparam>
    [OverloadResolutionPriority(3)] Task<TContent> GetOrAddAsync<TWith, TContent>(string key, TWith with, Func<TWith, CancellationToken, TContent> factory, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrAddAsync{TWith,TContent}(string,TWith,System.Func{TWith,System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/>
    /// <summary>
    /// If a <paramref name="factory"/> is set, it will be called if the key
    /// does not exist to generate the content.
    /// </summary>
    /// <param name="factory">
    /// An asynchronous factory function that is called if the key does not
    /// exist.
    /// </param>
    [OverloadResolutionPriority(4)] Task<TContent> GetOrAddAsync<TWith, TContent>(string key, TWith with, Func<TWith, CancellationToken, Task<TContent>> factory, CancellationToken cancellationToken = default);

    #endregion

    #region AddOrUpdate

    /// <inheritdoc cref="GetOrAddAsync{TContent}(string,TContent,System.Threading.CancellationToken)"/>
    /// <summary>
    /// If the key exists, the existing value will be passed to
    /// <paramref name="updateFactory"/> to create the new value.
    /// </summary>
    /// <param name="updateFactory">
    /// A function that accepts the existing content when the key already set
    /// and returns the new content that is added.
    /// </param>
    [OverloadResolutionPriority(0)] Task<TContent> AddOrUpdateAsync<TContent>(string key, TContent content, Func<TContent, CancellationToken, TContent> updateFactory, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrAddAsync{TContent}(string,Func{CancellationToken,TContent},System.Threading.CancellationToken)"/>
    /// <summary>
    /// If the key exists, the existing value will be passed to
    /// <paramref name="updateFactory"/> to create the new value.
    ///
    /// If the <paramref name="addFactory"/> is set, it will be called if the
    /// key does not exist to generate the content that is added.
    /// </summary>
    /// <param name="updateFactory">
    /// A function that accepts the existing content when the key already set
    /// and returns the new content that is added.
    /// </param>
    [OverloadResolutionPriority(1)] Task<TContent> AddOrUpdateAsync<TContent>(string key, Func<CancellationToken, TContent> addFactory, Func<TContent, CancellationToken, TContent> updateFactory, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrAddAsync{TContent}(string,Func{CancellationToken,TContent},System.Threading.CancellationToken)"/>
    /// <summary>
    /// If the key exists, the existing value will be passed to
    /// <paramref name="updateFactory"/> to create the new value.
    ///
    /// If the <paramref name="addFactory"/> is set, it will be called if the
    /// key does not exist to generate the content that is added.
    /// </summary>
    /// <param name="updateFactory">
    /// A function that accepts the existing content when the key already set
    /// and returns the new content that is added.
    /// </param>
    [OverloadResolutionPriority(2)] Task<TContent> AddOrUpdateAsync<TContent>(string key, Func<CancellationToken, Task<TContent>> addFactory, Func<TContent, CancellationToken, Task<TContent>> updateFactory, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrAddAsync{TContent}(string,Func{CancellationToken,TContent},System.Threading.CancellationToken)"/>
    /// <summary>
    /// If the key exists, the existing value will be passed to
    /// <paramref name="updateFactory"/> to create the new value.
    ///
    /// If the <paramref name="addFactory"/> is set, it will be called if the
    /// key does not exist to generate the content that is added.
    /// </summary>
    /// <param name="updateFactory">
    /// A function that accepts the existing content when the key already set
    /// and returns the new content that is added.
    /// </param>
    /// <param name="with">
    /// A context object that is provided to the
    /// <paramref name="addFactory"/>.
    /// </param>
    /// <typeparam name="TWith">The type of the context object.</typeparam>
    [OverloadResolutionPriority(3)] Task<TContent> AddOrUpdateAsync<TWith, TContent>(string key, TWith with, Func<TWith, CancellationToken, TContent> addFactory, Func<TContent, TWith, CancellationToken, TContent> updateFactory, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="AddOrUpdateAsync{TWith,TContent}(string,TWith,System.Func{TWith,System.Threading.CancellationToken,TContent},System.Func{TContent,TWith,System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/>
    /// <summary>
    /// If the key exists, the existing value will be passed to
    /// <paramref name="updateFactory"/> to create the new value.
    ///
    /// If the <paramref name="addFactory"/> is set, it will be called if the
    /// key does not exist to generate the content that is added.
    /// </summary>
    /// <param name="updateFactory">
    /// A function that accepts the existing content when the key already set
    /// and returns the new content that is added.
    /// </param>
    [OverloadResolutionPriority(4)] Task<TContent> AddOrUpdateAsync<TWith, TContent>(string key, TWith with, Func<TWith, CancellationToken, Task<TContent>> addFactory, Func<TContent, TWith, CancellationToken, Task<TContent>> updateFactory, CancellationToken cancellationToken = default);

    #endregion

    #region Set

    /// <inheritdoc cref="GetOrAddAsync{TContent}(string,TContent,System.Threading.CancellationToken)"/>
    /// <remarks>
    /// Unlike <see cref="GetOrAddAsync{TContent}(string,TContent,System.Threading.CancellationToken)"/> and
    /// <see cref="AddOrUpdateAsync{TContent}(string,TContent,System.Func{TContent,System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/>,
    /// this method provides no atomicity guarantees.
    /// </remarks>
    [OverloadResolutionPriority(0)] Task<TContent> SetAsync<TContent>(string key, TContent content, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrAddAsync{TContent}(string,Func{CancellationToken,TContent},System.Threading.CancellationToken)"/>
    /// <remarks>
    /// Unlike <see cref="GetOrAddAsync{TContent}(string,Func{CancellationToken,TContent},System.Threading.CancellationToken)"/> and
    /// <see cref="AddOrUpdateAsync{TContent}(string,Func{CancellationToken,TContent},System.Func{TContent,System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/>,
    /// this method provides no atomicity guarantees.
    /// </remarks>
    [OverloadResolutionPriority(1)] Task<TContent> SetAsync<TContent>(string key, Func<CancellationToken, TContent> factory, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrAddAsync{TContent}(string,Func{CancellationToken,TContent},System.Threading.CancellationToken)"/>
    /// <remarks>
    /// Unlike <see cref="GetOrAddAsync{TContent}(string,Func{System.Threading.CancellationToken,System.Threading.Tasks.Task{TContent}},System.Threading.CancellationToken)"/> and
    /// <see cref="AddOrUpdateAsync{TContent}(string,Func{CancellationToken,TContent},System.Func{TContent,System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/>,
    /// this method provides no atomicity guarantees.
    /// </remarks>
    [OverloadResolutionPriority(2)] Task<TContent> SetAsync<TContent>(string key, Func<CancellationToken, Task<TContent>> factory, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrAddAsync{TWith,TContent}(string,TWith,System.Func{TWith,System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/>
    /// <remarks>
    /// Unlike <see cref="GetOrAddAsync{TWith,TContent}(string,TWith,System.Func{TWith,System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/> and
    /// <see cref="AddOrUpdateAsync{TWith,TContent}(string,TWith,System.Func{TWith,System.Threading.CancellationToken,TContent},System.Func{TContent,TWith,System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/>,
    /// this method provides no atomicity guarantees.
    /// </remarks>
    [OverloadResolutionPriority(3)] Task<TContent> SetAsync<TWith, TContent>(string key, TWith with, Func<TWith, CancellationToken, TContent> factory, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrAddAsync{TWith,TContent}(string,TWith,System.Func{TWith,System.Threading.CancellationToken,System.Threading.Tasks.Task{TContent}},System.Threading.CancellationToken)"/>
    /// <remarks>
    /// Unlike <see cref="GetOrAddAsync{TWith,TContent}(string,TWith,System.Func{TWith,System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/> and
    /// <see cref="AddOrUpdateAsync{TWith,TContent}(string,TWith,System.Func{TWith,System.Threading.CancellationToken,TContent},System.Func{TContent,TWith,System.Threading.CancellationToken,TContent},System.Threading.CancellationToken)"/>,
    /// this method provides no atomicity guarantees.
    /// </remarks>
    [OverloadResolutionPriority(4)] Task<TContent> SetAsync<TWith, TContent>(string key, TWith with, Func<TWith, CancellationToken, Task<TContent>> factory, CancellationToken cancellationToken = default);

    #endregion

    /// <summary>
    /// TContent is needed even though nothing is returned, presumably so the implementation can
    /// resolve where that content type is kept; the result indicates whether a key was removed.
    /// </summary>
    Task<bool> RemoveAsync<TContent>(string key, CancellationToken cancellationToken = default);
}
