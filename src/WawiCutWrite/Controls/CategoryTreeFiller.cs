/*
 * Rebuilds a TreeView from a flat id → (parent, name) map by recursion. Roots are categories whose
 * parent is 0 or missing from the map, each level is sorted by name, and the children of a node
 * are found by scanning the whole map for that parent id.
 */
using System.Windows.Controls;

namespace BelnoTo.WawiCutWrite.Controls
{
    /// <summary>Fills a TreeView with categories (id → parent, name); each item's Tag is (id, name).</summary>
    public static class CategoryTreeFiller
    {
        public static void Fill(TreeView tree, Dictionary<int, (int Parent, string Name)> categories, Func<string, object> header)
        {
            tree.Items.Clear();
            void Add(ItemCollection items, IEnumerable<KeyValuePair<int, (int Parent, string Name)>> level)
            {
                foreach (var (id, c) in level.OrderBy(c => c.Value.Name))
                {
                    var node = new TreeViewItem { Header = header(c.Name), Tag = (id, c.Name) };
                    items.Add(node);
                    Add(node.Items, categories.Where(x => x.Value.Parent == id));
                }
            }
            // E.g. {5:(0,"Lampen"), 7:(5,"Tisch"), 9:(3,"X")} with 3 absent gives the roots 5 and
            // 9, with 7 under 5; categories in a parent loop are never reached and do not appear.
            Add(tree.Items, categories.Where(c => c.Value.Parent == 0 || !categories.ContainsKey(c.Value.Parent)));
        }
    }
}
