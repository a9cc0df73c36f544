using System.Collections.Generic;

namespace Halfling.Scene2D
{
    /// <summary>
    /// Objects sorted into numbered buckets. <see cref="Keys"/> lists the non-empty buckets in
    /// ascending order as a snapshot, so buckets may be emptied (and dropped) while it is walked.
    /// </summary>
    public class SceneBuckets<T>
    {
        private readonly SortedDictionary<int, List<T>> _buckets = new SortedDictionary<int, List<T>>();
        private int[]? _keys;

        public int[] Keys => _keys ??= new List<int>(_buckets.Keys).ToArray();

        public bool ContainsKey(int bucket) => _buckets.ContainsKey(bucket);

        /// <summary>
        /// The objects of a bucket (an empty list for a bucket that holds none).
        /// </summary>
        public List<T> GetBucket(int bucket) => _buckets.TryGetValue(bucket, out List<T>? list) ? list : new List<T>();

        public void Add(int bucket, T item)
        {
            if (!_buckets.TryGetValue(bucket, out List<T>? list))
            {
                _buckets.Add(bucket, list = new List<T>());
                _keys = null;
            }
            list.Add(item);
        }

        public bool Remove(int bucket, T item)
        {
            if (!_buckets.TryGetValue(bucket, out List<T>? list) || !list.Remove(item))
                return false;
            if (list.Count == 0)
            {
                _buckets.Remove(bucket);
                _keys = null;
            }
            return true;
        }

        public void Clear()
        {
            _buckets.Clear();
            _keys = null;
        }
    }
}
