/*
 * Keeps a dictionary mirrored in a JSON file. The constructor loads the file if it exists, and
 * every AddOrUpdate, and every Delete that removes something, rewrites the whole file at once. A
 * new instance on the same path therefore sees earlier changes, while lookups read memory only.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Common.Cache
{
    public class SerializableCache<TKey, TValue>
    {
        private readonly string _path;
        private readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();

        public SerializableCache(string path)
        {
            _path = path;
            if (File.Exists(path))
            {
                _items = JsonConvert.DeserializeObject<Dictionary<TKey, TValue>>(File.ReadAllText(path));
            }
        }

        public void AddOrUpdate(TKey key, TValue value)
        {
            _items[key] = value;
            Save();
        }

        public void Delete(TKey key)
        {
            if (_items.Remove(key))
            {
                Save();
            }
        }

        public bool TryGetById(TKey key, out TValue value)
        {
            return _items.TryGetValue(key, out value);
        }

        private void Save()
        {
            File.WriteAllText(_path, JsonConvert.SerializeObject(_items));
        }
    }
}
