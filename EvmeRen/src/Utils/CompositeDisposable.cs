/*
 * Disposes the added items in the order they were added, then empties the list. A second Dispose
 * therefore does nothing unless items were added again.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Utils
{
    public class CompositeDisposable : IDisposable
    {
        private readonly List<IDisposable> items = new List<IDisposable>();

        public void Add(IDisposable item)
        {
            items.Add(item);
        }

        public void Dispose()
        {
            foreach (var item in items)
            {
                item.Dispose();
            }
            items.Clear();
        }
    }
}
