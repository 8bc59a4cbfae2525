/*
 * Keeps a child list per parent under a lock and answers GetChildren with a breadth-first walk, so
 * it returns all descendants, not only direct children. Adding the same node twice to a parent is
 * ignored.
 */
using System.Collections.Generic;

namespace ALNEVIO.RSProduction.Framework.Collections
{
    /// <summary>
    /// A tree of nodes given with their parents; a node's children are all its descendants.
    /// </summary>
    public class Tree<T>
    {
        private readonly Dictionary<T, List<T>> _children = new Dictionary<T, List<T>>();

        public void Add(T node, T parent)
        {
            lock (_children)
            {
                if (!_children.ContainsKey(parent))
                    _children.Add(parent, new List<T>());
                if (!_children[parent].Contains(node))
                    _children[parent].Add(node);
            }
        }

        /// <summary>
        /// Every node below the node, nearest first.
        /// </summary>
        public List<T> GetChildren(T node)
        {
            var result = new List<T>();
            // The start node is marked seen at once, so it is never returned and a cycle in the
            // links cannot loop forever.
            var seen = new HashSet<T> { node };
            var queue = new Queue<T>();
            queue.Enqueue(node);
            lock (_children)
            {
                while (queue.Count > 0)
                {
                    // Nodes that were never a parent have no list and are skipped.
                    if (!_children.TryGetValue(queue.Dequeue(), out var children))
                        continue;
                    foreach (var child in children)
                    {
                        if (seen.Add(child))
                        {
                            result.Add(child);
                            queue.Enqueue(child);
                        }
                    }
                }
            }
            return result;
        }
    }
}
