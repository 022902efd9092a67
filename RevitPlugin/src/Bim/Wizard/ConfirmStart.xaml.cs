/*
 * Builds the summary page shown before publishing. Each time the page is activated it reads the
 * PublishingOptions and writes what will be added, updated and deleted into three text blocks:
 * tbAdd, tbUpdate and tbDelete. The 3D view, new levels, views and sheets are sorted into those
 * blocks, and each item can show the name it will get from the box renaming settings. AddVisible,
 * UpdateVisible and DeleteVisible are computed from whether each block has any text, and they are
 * announced after every rebuild so the bound parts of the view refresh. Publishing sets
 * Options.Publish and raises PublishClicked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// <see cref="IPage"/> with <see cref="UserControl"/> for confirmation before publish
    /// </summary>
    public partial class ConfirmStart : UserControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Options to display from
        /// </summary>
        public PublishingOptions Options { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ConfirmStart()
        {
            InitializeComponent();

            // The control is its own binding source, so the XAML binds directly to AddVisible,
            // UpdateVisible and DeleteVisible on this class.
            DataContext = this;
        }

        /// <summary>
        /// <see cref="RoutedEventHandler"/> for <see cref="Button"/> Previous click
        /// </summary>
        public event RoutedEventHandler PreviousClicked;

        /// <summary>
        /// <see cref="IPage"/> Title
        /// </summary>
        public string Title { get { return "Summary"; } }
        /// <summary>
        /// <see cref="IPage"/> SkipPage = false
        /// </summary>
        public bool SkipPage { get { return false; } }

        /// <summary>
        /// <see cref="VoidEventHandler"/> for <see cref="Button"/> Publish click
        /// </summary>
        public event VoidEventHandler PublishClicked;
        public event VoidEventHandler CommitComplete;
        public event System.EventHandler ReadyChanged;

        /// <summary>
        /// Helper function for adding lines of text to a textblock
        /// </summary>
        /// <param name="tb">Which textblock to add it t</param>
        /// <param name="text">the text</param>
        /// <param name="linebreak">wheter or not to linebreak afterwards</param>
        /// <param name="bold">wheter or not the text is to be bold</param>
        private void AddText(TextBlock tb, string text, bool linebreak = true, bool bold = false)
        {
            // Bold text is a Run wrapped in a Bold inline. When linebreak is false, the next
            // call's text continues on the same line.
            if (bold) tb.Inlines.Add(new Bold(new Run(text)));
            else tb.Inlines.Add(new Run(text));
            if (linebreak) tb.Inlines.Add(new LineBreak());
        }

        /// <summary>
        /// <see cref="INotifyPropertyChanged"/> implementation
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// <see cref="INotifyPropertyChanged"/> implementation
        /// </summary>
        /// <param name="name"></param>
        protected void OnPropertyChanged(string name)
        {
            // Copying the delegate to a local first means a handler removed between the null check
            // and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Bookeeping variable for visible expander
        /// </summary>
        public bool AddVisible { get { return tbAdd.Inlines.Count > 0; } }
        /// <summary>
        /// Bookeeping variable for visible expander
        /// </summary>
        public bool UpdateVisible { get { return tbUpdate.Inlines.Count > 0; } }
        /// <summary>
        /// Bookeeping variable for visible expander
        /// </summary>
        public bool DeleteVisible { get { return tbDelete.Inlines.Count > 0; } }

        /// <summary>
        /// <see cref="IPage"/> Activate
        /// </summary>
        public void Activate()
        {
            // All three blocks are cleared first, so each activation rebuilds the summary instead
            // of appending to the previous one.
            tbAdd.Inlines.Clear();
            tbUpdate.Inlines.Clear();
            tbDelete.Inlines.Clear();

            // Target names are shown only when box settings exist and include the box page. The
            // lookup maps each box file's ExternalID to "Path\Name".
            var hasAutomatedRenamingPage = Options.BoxSettings != null && Options.BoxSettings.HasBoxPage;
            var autoNameLUT = new Dictionary<string, string>();

            if (hasAutomatedRenamingPage && Options.BoxFiles.Any())
            {
                autoNameLUT = Options.BoxFiles.ToDictionary(f => f.ExternalID, f => $"{f.Path}\\{f.Name}");
            }

            if (Options.Export3D)
            {
                // A previous 3D upload decides the category. With a view selected and no previous
                // upload, the 3D item is new; with a previous upload, it is an update. With no
                // view selected but a previous upload, it is listed as deleted.
                var prevGuid = GeometrySelection.ViewModel.GetPreviousGuid(Options);
                var autoRenameString = (hasAutomatedRenamingPage && autoNameLUT.ContainsKey("") ? " ➟ " + autoNameLUT[""] : "");
                if (Options.View3DID != null)
                {
                    var name = Options.Document.GetElement(new Autodesk.Revit.DB.ElementId(Options.View3DID.Value)).Name;
                    AddText(prevGuid == null ? tbAdd : tbUpdate, $"3D:", true, true);
                    AddText(prevGuid == null ? tbAdd : tbUpdate, $"{name}{autoRenameString}", true, false);
                }
                else if (prevGuid != null)
                {
                    AddText(tbDelete, "3D", true, true);
                    if (autoRenameString != "") AddText(tbDelete, autoRenameString, true, false);
                }
            }
            var newLevels = new StringBuilder();
            foreach (var l in Options.LevelMappings)
            {
                // Level mappings without a CalbedexExternalID count as new levels, and their names
                // are joined with ", ".
                if (l.CalbedexExternalID == null) newLevels.Append(l.NewName + ", ");
            }
            if (newLevels.Length > 0)
            {
                AddText(tbAdd, $"Levels:", true, true);
                // Dropping the last two characters removes the trailing separator. For example,
                // "L1, L2, " (8 characters) becomes "L1, L2".
                AddText(tbAdd, newLevels.ToString(0, newLevels.Length - 2), true, false);
            }

            // Views and sheets go through the same loop, and sheetlabel gives the heading at the
            // same index.
            var sheetlist = new[] { Options.Views, Options.Sheets };
            var sheetlabel = new[] { "Views:", "Sheets:" };
            for (int o = 0; o < 2; o++)
            {
                var upd = new StringBuilder();
                var add = new StringBuilder();
                var del = new StringBuilder();
                foreach (var v in sheetlist[o])
                {
                    // A renamed entry ends in " \n" instead of ", ", so it gets its own line. The
                    // two-character trim below still removes exactly the final separator in both
                    // cases.
                    var renamed = (hasAutomatedRenamingPage && autoNameLUT.ContainsKey(v.DrawingUniqueID)
                            ? $"{v.Name } ➟ {autoNameLUT[v.DrawingUniqueID]} \n"
                            : v.Name + ", ");
                    // Items whose Operation is none of New, Update or Delete are not listed.
                    switch (v.Operation)
                    {
                        case PublishingOptions.SheetSelectionObject.UpdateOperation.New: add.Append(renamed); break;
                        case PublishingOptions.SheetSelectionObject.UpdateOperation.Update: upd.Append(renamed); break;
                        case PublishingOptions.SheetSelectionObject.UpdateOperation.Delete: del.Append(renamed); break;
                    }
                }
                if (add.Length > 0)
                {
                    AddText(tbAdd, sheetlabel[o], true, true);
                    AddText(tbAdd, add.ToString(0, add.Length - 2), true, false);
                }
                if (upd.Length > 0)
                {
                    AddText(tbUpdate, sheetlabel[o], true, true);
                    AddText(tbUpdate, upd.ToString(0, upd.Length - 2), true, false);
                }
                if (del.Length > 0)
                {
                    AddText(tbDelete, sheetlabel[o], true, true);
                    AddText(tbDelete, del.ToString(0, del.Length - 2), true, false);
                }
            }

            // The visibility properties are computed from Inline counts and not stored, so their
            // change must be raised explicitly after the blocks are rebuilt.
            OnPropertyChanged("AddVisible");
            OnPropertyChanged("UpdateVisible");
            OnPropertyChanged("DeleteVisible");
        }

        private void PreviousClick(object sender, RoutedEventArgs e)
        {
            if (PreviousClicked != null)
                PreviousClicked(sender, e);
        }

        private void PublishClick(object sender, RoutedEventArgs e)
        {
            Commit();
        }

        private void CheckBoxChangedClick(object sender, RoutedEventArgs e)
        {
            var senderCheckbox = (sender as CheckBox);
            // The check box has no effect until Options is assigned. An indeterminate check box
            // (IsChecked null) counts as excluding unchanged drawings.
            if (Options != null)
            {
                if (senderCheckbox.IsChecked.HasValue)
                    Options.ExcludeUnchangedDrawings = senderCheckbox.IsChecked.Value;
                else Options.ExcludeUnchangedDrawings = true;
            }
        }

        /// <summary>
        /// <see cref="IPage"/> Commit triggers <see cref="PublishClicked"/>
        /// </summary>
        public void Commit()
        {
            // Publish is set only when a listener is attached to PublishClicked; without one,
            // committing this page changes nothing.
            if (PublishClicked != null)
            {
                Options.Publish = true;
                PublishClicked();
            }
        }

        /// <summary>
        /// <see cref="IPage"/> NextEnabled = false
        /// </summary>
        public bool NextEnabled { get { return false; } }

    }
}
