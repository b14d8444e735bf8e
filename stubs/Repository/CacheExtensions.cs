// Addition to the Seagull.Framework.Collections.Cache stand-in for the file jobs: they read an absent key as null,
// while the stand-in's Get gives default(TValue). A cached rename index is never 0, so 0 reads as absent.
namespace Seagull.Framework.Collections
{
    public static class CacheExtensions
    {
        public static object GetOrNull<TKey, TValue>(this Cache<TKey, TValue> cache, TKey key)
        {
            object value = cache.Get(key);
            return value == null || value.Equals(default(TValue)) ? null : value;
        }
    }
}
