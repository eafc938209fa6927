using System;
using System.Collections.Generic;

namespace PRIROLOR.Util
{
    /// <summary>
    /// A light multimap: every key keeps its values in the order they were added,
    /// and the keys keep the order they were added in.
    /// Enumerators are live: they see keys and values added after they were made.
    /// Every member locks the map, so several threads may use it at once.
    /// </summary>
    public class MultimapBK<TKey, TValue>
    {
        // Keys in the order they were added
        private List<TKey> keys = new List<TKey>();

        // The values of each key, in the order they were added
        private Dictionary<TKey, List<TValue>> values = new Dictionary<TKey, List<TValue>>();

        private object lockObj = new object();

        // Appends the value to the key's values; a new key goes after all others
        public void Add(TKey key, TValue value)
        {
            lock (lockObj)
            {
                List<TValue> keyValues;
                if (!values.TryGetValue(key, out keyValues))
                {
                    keyValues = new List<TValue>();
                    values.Add(key, keyValues);
                    // A key gets its list and its place in the order only once.
                    keys.Add(key);
                }
                // A key never has an empty list, so GetFirstItem's [0] and Last always find a
                // value.
                keyValues.Add(value);
            }
        }

        // The first value of the key, or default when the key is not there
        public TValue GetFirstItem(TKey key)
        {
            lock (lockObj)
            {
                List<TValue> keyValues;
                // For reference values null means the key is absent; the crawler relies on this,
                // storing "" for a found page.
                return values.TryGetValue(key, out keyValues) ? keyValues[0] : default(TValue);
            }
        }

        // Drops the key with all its values
        public bool Remove(TKey key)
        {
            lock (lockObj)
            {
                // A value walker keeps the list it was given, so one already on this key still
                // sees its values.
                keys.Remove(key);
                return values.Remove(key);
            }
        }

        public MultimapEnum GetEnumerator()
        {
            return new MultimapEnum(this);
        }

        // Walks the keys in the order they were added, each with a walker over its values
        public class MultimapEnum
        {
            private MultimapBK<TKey, TValue> map;
            private int position = -1;
            private KeyValuePair<TKey, ValueEnum> current;

            public MultimapEnum(MultimapBK<TKey, TValue> mapToWalk)
            {
                map = mapToWalk;
            }

            public KeyValuePair<TKey, ValueEnum> Current
            {
                get { return current; }
            }

            // Stays on the last key when there is no next one yet, so a later call sees keys added since
            public bool MoveNext()
            {
                lock (map.lockObj)
                {
                    // The position never passes the last key, so a call after new keys continues
                    // from there.
                    if (position + 1 >= map.keys.Count)
                    {
                        return false;
                    }
                    position++;
                    TKey key = map.keys[position];
                    // A new value walker over the key's live list, so values added later are seen
                    // through it.
                    current = new KeyValuePair<TKey, ValueEnum>(key, new ValueEnum(map, map.values[key]));
                    return true;
                }
            }

            public void Reset()
            {
                lock (map.lockObj)
                {
                    // The next MoveNext starts from the first key again.
                    position = -1;
                    current = default(KeyValuePair<TKey, ValueEnum>);
                }
            }
        }

        // Walks the values of one key
        public class ValueEnum
        {
            private MultimapBK<TKey, TValue> map;
            private List<TValue> keyValues;
            private int position = -1;

            public ValueEnum(MultimapBK<TKey, TValue> mapToWalk, List<TValue> valuesToWalk)
            {
                map = mapToWalk;
                keyValues = valuesToWalk;
            }

            // A MoveNext that finds nothing stands on the place of the next value,
            // and Current gives that value once it is added
            public bool MoveNext()
            {
                lock (map.lockObj)
                {
                    // With one value: the first MoveNext goes to 0 and gives true, the second to 1
                    // and gives false, a third stays at 1. Once a second value is added, Current
                    // gives it.
                    position = Math.Min(position + 1, keyValues.Count);
                    return position < keyValues.Count;
                }
            }

            public TValue Current
            {
                get
                {
                    lock (map.lockObj)
                    {
                        // Before the first MoveNext, or while waiting on a slot, Current is
                        // default (null for strings).
                        return position >= 0 && position < keyValues.Count ? keyValues[position] : default(TValue);
                    }
                }
            }

            public TValue Last
            {
                // The newest value of the key; the list is never empty.
                get { lock (map.lockObj) { return keyValues[keyValues.Count - 1]; } }
            }
        }
    }
}
