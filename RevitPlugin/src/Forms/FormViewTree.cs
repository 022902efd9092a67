/*
 * Builds a read-only tree of views under a root named after the building, grouped by discipline,
 * sub-discipline and level, with each view name as a leaf. The constructor does all the work
 * before InitializeComponent and exposes the root's children through Collection, with the window
 * as its own DataContext.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;

namespace RevitPlugin.Forms
{
    public partial class FormViewTree : Window
    {
        public class Item
        {
            public string Discipline;
            public string SubDiscipline;
            public string Level;
            public string Name;
        }

        public IEnumerable<TreeViewItem> Collection { get; set; }

        public FormViewTree(string buildingname, IEnumerable<Item> items)
        {
            this.DataContext = this;
            var root = new TreeViewItem() { Header = buildingname };
            root.IsExpanded = true;
            // Joining the fields with newlines gives one sort key that keeps field boundaries
            // apart, so "A"+"BC" does not sort like "AB"+"C"; a null field adds nothing to the
            // key.
            foreach (Item item in items.OrderBy(x=>x.Discipline+"\n"+x.SubDiscipline+"\n"+x.Level+"\n"+x.Name).ToList())
            {
                // Null becomes empty, which changes the caller's Item objects; an empty field
                // means that tree level is skipped and the item attaches to the node above.
                if (item.Discipline == null || item.Discipline == "") item.Discipline = "";
                if (item.SubDiscipline == null || item.SubDiscipline == "") item.SubDiscipline = "";
                if (item.Level == null || item.Level == "") item.Level = "";
                TreeViewItem discipline;
                TreeViewItem subDiscipline;
                TreeViewItem level;
                if (item.Discipline == "") discipline = root;
                else
                {
                    discipline = null;
                    // Searches the existing children for a matching header; if several match, the
                    // last one found is used, and a new node is added only when none matches.
                    foreach (TreeViewItem t in root.Items) 
                    {
                        if (t.Header.ToString() == item.Discipline)
                        {
                            discipline = t;
                        }
                    }
                    if (discipline == null)
                    {
                        discipline = new TreeViewItem() { Header = item.Discipline, IsExpanded = true };
                        root.Items.Add(discipline);
                    }
                }
                if (item.SubDiscipline == "") subDiscipline = discipline;
                else
                {
                    subDiscipline = null;
                    foreach (TreeViewItem t in discipline.Items)
                    {
                        if (t.Header.ToString() == item.SubDiscipline)
                        {
                            subDiscipline = t;
                        }
                    }
                    if (subDiscipline == null)
                    {
                        subDiscipline = new TreeViewItem() { Header = item.SubDiscipline, IsExpanded = true };
                        discipline.Items.Add(subDiscipline);
                    }
                }
                // Example: Discipline "Arch", no SubDiscipline, Level "L1", Name "Plan" gives root
                // > Arch > L1 > Plan.
                if (item.Level == "") level = subDiscipline;
                else
                {
                    level = null;
                    foreach (TreeViewItem t in subDiscipline.Items)
                    {
                        if (t.Header.ToString() == item.Level)
                        {
                            level = t;
                        }
                    }
                    if (level == null)
                    {
                        level = new TreeViewItem() { Header = item.Level, IsExpanded = true };
                        subDiscipline.Items.Add(level);
                    }
                }
                level.Items.Add(new TreeViewItem() { Header = item.Name });
            }

            // Only the root's children are exposed, so the building-name node itself is not in
            // Collection. This must be assigned before InitializeComponent, because the property
            // raises no change event for bindings made earlier.
            Collection = root.Items.OfType<TreeViewItem>();
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
