/*
 * A dialog that turns a flat list of BoxCADFolder records into a tree and lets the user choose a
 * folder. ViewModel groups the folders by ParentID and builds nested ListElement nodes, starting
 * at the folders whose ParentID is null. Selecting a node updates SelectedFolderItem only when
 * that folder allows writing. GetSelectedFolderPath then resolves a path from that folder and the
 * full input list. OK, Cancel and a double-click on the selected node close the window.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitPlugin.Box;
using static RevitPlugin.Bim.Wizard.BoxUpload;

namespace RevitPlugin.Forms
{
    /// <summary>
    /// Interaction logic for FormBoxFolderTree.xaml
    /// </summary>
    public partial class FormBoxFolderTree : Window
    {
        public IEnumerable<TreeViewItem> Collection { get; set; }
        public BoxCADFolder SelectedFolderItem { get; set; }
        /// <summary>
        /// Keeps the complete flat list, because FolderPathHelper needs every folder, not just the
        /// selected one, to build a path.
        /// </summary>
        private IEnumerable<BoxCADFolder> Folders { get; set; }

        public FormBoxFolderTree( List<BoxCADFolder> folders)
        {
            InitializeComponent();
            // The ViewModel becomes the DataContext before Create runs, so the List change
            // notification reaches a view that is already bound.
            Context = new ViewModel();
            Folders = folders;
            Context.Create(folders);
        }

        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }

            set { DataContext = value; }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // SelectedFolderItem can still be null here if no writable folder was picked, so
            // callers should check GetSelectedFolderPath for null.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Only a folder with write permission becomes the selection. Picking any other node clears
        /// it, so SelectedFolderItem is either null or writable.
        /// </summary>
        private void TreeView1_OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // NewValue is null when the selection is cleared, and the as-cast gives null for
            // anything that is not a ListElement. Both cases fall through to clearing the
            // selection.
            var element = e.NewValue as ViewModel.ListElement;

            var folder = element?.Folder ;

            var isValidSelection = folder != null && folder.HasWritePermission;

            if (isValidSelection)
            {
                SelectedFolderItem = folder;
            }
            else
            {
                SelectedFolderItem = null;
            }
        }

        public string GetSelectedFolderPath()
        {
            if (SelectedFolderItem == null)
                return null;

            return FolderPathHelper.GetFolderPath(SelectedFolderItem, Folders);
        }

        private void OnItemMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var item = e.Source as TreeViewItem;
            // Acts only on an item that is already selected. A double-click on an unselected node,
            // or on a source that is not a TreeViewItem, is ignored.
            if (item == null || !item.IsSelected)
                return;

            var element = item.DataContext as ViewModel.ListElement;
            // Reference comparison works because the tree and SelectedFolderItem hold the same
            // BoxCADFolder instances from the input list.
            if(ReferenceEquals(element?.Folder, SelectedFolderItem))
            {
                // Closes without setting DialogResult, unlike the OK button.
                Close();
            }

        }
        #region public class ViewModel : INotifyPropertyChanged
        public class ViewModel : INotifyPropertyChanged
        {
            #region public event PropertyChangedEventHandler PropertyChanged;
            public event PropertyChangedEventHandler PropertyChanged;

            public void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
            #endregion
            #region public ObservableCollection<ListElement> List { get; set; }
            private ObservableCollection<ListElement> _List;
            public ObservableCollection<ListElement> List
            {
                get { return _List; }
                set { _List = value; OnPropertyChanged("List"); }
            }
            #endregion

            public void Create(List<BoxCADFolder> folders)
            {
                // A lookup returns an empty sequence for a key that is absent, which is what ends
                // the recursion at leaf folders. For example, A(ID 1, parent null), B(ID 2, parent
                // 1) and C(ID 3, parent 1) give List = [A] and A.Children = [B, C], and B and C
                // end with empty Children. A folder whose ParentID is neither null nor the ID of a
                // listed folder never appears in the tree.
                var foldersByParentID = folders.ToLookup(f => f.ParentID);
                List = CreateFoldersRecursive(foldersByParentID, null);
            }

            private ObservableCollection<ListElement> CreateFoldersRecursive(ILookup<int?, BoxCADFolder> foldersByParentID, int? parentID)
            {
                var folders = foldersByParentID[parentID];

                var list = new ObservableCollection<ListElement>();
                foreach (var folder in folders)
                {
                    // Children are built depth-first inside the initializer, so each element is
                    // complete before it is added to its parent's list.
                    list.Add(new ListElement()
                    {
                        Name = folder.Name,
                        Selectable = folder.HasWritePermission,
                        Folder = folder,
                        Children = CreateFoldersRecursive(foldersByParentID, folder.ID)
                    });
                }

                return list;
            }

            #region public class ListElement : class INotifyPropertyChanged
            public class ListElement : INotifyPropertyChanged
            {
                /// <summary>
                /// The original BoxCADFolder instance, which the selection handlers read back.
                /// </summary>
                public BoxCADFolder Folder;

                #region public event PropertyChangedEventHandler PropertyChanged;
                public event PropertyChangedEventHandler PropertyChanged;

                public void OnPropertyChanged(string propertyName)
                {
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
                #endregion
                #region public string Name { get; set; }
                public string _Name { get; set; }
                public string Name
                {
                    get { return _Name; }

                    set
                    {
                        if (_Name != value)
                        {
                            _Name = value;
                            OnPropertyChanged("Name");
                        }
                    }
                }
                #endregion
                #region public bool Selectable { get; set; }
                public bool _Selectable { get; set; }
                public bool Selectable
                {
                    get { return _Selectable; }
                    set
                    {
                        if (_Selectable != value)
                        {
                            _Selectable = value;
                            OnPropertyChanged("Selectable");
                            // StackPanelOpacity is computed from Selectable, so it gets its own
                            // change notice whenever Selectable changes.
                            OnPropertyChanged("StackPanelOpacity");
                        }
                    }
                }
                #endregion
                #region public bool IsSelected { get; set; }
                public bool _IsSelected { get; set; }

                /// <summary>
                /// Full opacity for writable folders and half opacity for the rest.
                /// </summary>
                public double StackPanelOpacity => Selectable ? 1 : 0.5;

                public bool IsSelected
                {
                    get { return _IsSelected; }

                    set
                    {
                        if (_IsSelected != value)
                        {
                            // Asking to select a node that is not selectable stores false but
                            // still raises the change notice. With Selectable false, setting true
                            // passes the inequality check, stores false, and the bound view reads
                            // false back.
                            _IsSelected = value && Selectable;
                            OnPropertyChanged("IsSelected");
                        }
                    }
                }
                #endregion

                #region public ObservableCollection<ListElement> Children { get; set; }
                private ObservableCollection<ListElement> _Children;
                public ObservableCollection<ListElement> Children
                {
                    get { return _Children; }
                    set { _Children = value; OnPropertyChanged("Children"); }
                }
                #endregion
                /// <summary>
                /// Only an initial value: setting it raises no PropertyChanged, so changing it in
                /// code does not notify the view.
                /// </summary>
                public bool IsExpanded { get; set; } = true;
            }
            #endregion
        }
        #endregion
    }
}
