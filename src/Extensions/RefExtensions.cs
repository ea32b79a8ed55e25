/*
 * Exposes CollectionsMarshal's by-reference dictionary lookups as extension methods on Dictionary
 * and its AlternateLookup, so a value can be read and changed in place without a second hash
 * lookup.
 */
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Eltador.Integration.Extensions;

public static class RefExtensions
{
    /// <summary>
    /// When key is missing, a default value is inserted and exists is false; the returned ref must
    /// not be held across further adds or removes on the dictionary.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ref TValue GetValueRefOrAddDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, out bool exists) =>
        ref CollectionsMarshal.GetValueRefOrAddDefault(dictionary, key, out exists);
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ref TValue GetValueRefOrAddDefault<TKey, TValue, TAlternateKey>(this Dictionary<TKey, TValue>.AlternateLookup<TAlternateKey> dictionary, TAlternateKey key, out bool exists) where TAlternateKey : notnull, allows ref struct where TKey : notnull =>
        ref CollectionsMarshal.GetValueRefOrAddDefault(dictionary, key, out exists);
    
    /// <summary>
    /// A missing key yields a null reference rather than an exception; test it with
    /// Unsafe.IsNullRef before use.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ref TValue GetValueRefOrNullRef<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) =>
        ref CollectionsMarshal.GetValueRefOrNullRef(dictionary, key)!;
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ref TValue GetValueRefOrNullRef<TKey, TValue, TAlternateKey>(this Dictionary<TKey, TValue>.AlternateLookup<TAlternateKey> dictionary, TAlternateKey key) where TAlternateKey : notnull, allows ref struct where TKey : notnull =>
        ref CollectionsMarshal.GetValueRefOrNullRef(dictionary, key)!;
}
