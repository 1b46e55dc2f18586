/*
 * Generic tree node contract: enumerate child nodes and reach the parent node.
 */
using System.Collections.Generic;

namespace LinqToVisualTree
{
    public interface ILinqTree<T>
    {
        IEnumerable<T> Children();
        T Parent { get; }
    }
}
