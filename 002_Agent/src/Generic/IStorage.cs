/*
 * Generic store of GenericObject items: add one, list all, or look one up by string id.
 */
using System.Collections.Generic;

namespace Agent.Generic
{
    public interface IStorage<T> where T : GenericObject
    {
        void Add(T item);

        IEnumerable<T> GetAll();

        T GetById(string id);
    }
}
