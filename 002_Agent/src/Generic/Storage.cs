/*
 * Keeps objects in memory in a ConcurrentDictionary keyed by their Id, so Add, GetAll and GetById
 * can be called from several threads at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Agent.Generic
{
    public class Storage<T> : IStorage<T> where T : GenericObject
    {
        private ConcurrentDictionary<string, T> _objects = new ConcurrentDictionary<string, T>();

        public void Add(T item)
        {
            // TryAdd fails for an Id already present, so the first object stays and the duplicate
            // raises an exception; a null Id makes ConcurrentDictionary throw
            // ArgumentNullException.
            if (!_objects.TryAdd(item.Id, item))
            {
                throw new Exception($"Object with Id - '{item.Id}' is already exists");
            }
        }

        public IEnumerable<T> GetAll()
        {
            // ToList copies the values, so callers get a snapshot they can enumerate while other
            // threads add items.
            return _objects.Values.ToList();
        }

        public T GetById(string id)
        {
            // For a missing key TryGetValue leaves item at its default, so the method returns null
            // instead of throwing.
            _objects.TryGetValue(id, out var item);
            return item;
        }
    }
}
