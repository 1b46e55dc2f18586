/*
 * Describes a generic tree node that enumerates its children and exposes its parent.
 */
using System.Collections.Generic;
using System.Collections;
using System.Windows;

namespace LinqToVisualTree
{
    public interface ILinqTree<T>
    {
        IEnumerable<T> Children();
        T Parent { get; }
    }
}
