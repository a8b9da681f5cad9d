/*
 * Array helpers that turn a set of indexes into a new set in the same order. Each entry is either
 * an empty counterpart from Create or a copy from Clone, so positions still match the source
 * array.
 */
namespace Galdezo.DAL
{
    public static class CacheIndexBaseExtensions
    {
        public static CacheIndexBase<TValue>[] Create<TValue>(this CacheIndexBase<TValue>[] values)
        {
            var result = new CacheIndexBase<TValue>[values.Length];
            for (var i = 0; i < values.Length; i++)
            {
                result[i] = values[i].Create();
            }
            return result;
        }

        public static CacheIndexBase<TValue>[] Clone<TValue>(this CacheIndexBase<TValue>[] values)
        {
            var result = new CacheIndexBase<TValue>[values.Length];
            for (var i = 0; i < values.Length; i++)
            {
                result[i] = (CacheIndexBase<TValue>)values[i].Clone();
            }
            return result;
        }
    }
}
