/*
 * A generic list that adds no members to List<T>.
 */
using System.Collections.Generic;

namespace Functions
{
    public class SortableList<T> : List<T>
    {
    }
}
