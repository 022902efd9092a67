/*
 * Builds the list of Revit sheets to publish for one step of a wizard, and writes the chosen
 * settings back into PublishingOptions. The control's Activate clears the list and queues
 * ViewModel.Activate on the thread pool. That method fetches the server's drawing export settings,
 * then reads the document on the UI dispatcher. It builds one ListElement per sheet not marked for
 * deletion, with its mappable viewports, discipline and level. Rows compute their display name
 * through the static ListElement.parent, so a format change must be pushed to each row. Commit
 * copies each row's selected viewport and store path onto the matching sheet selection objects,
 * and the name format back to Options, before raising CommitComplete.
 */
using Autodesk.Revit.DB;
using RevitPlugin.BuildingExplorer;
using RevitPlugin.CADService;
using RevitPlugin.Components;
using RevitPlugin.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Controls;

namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// Interaction logic for SheetConfiguration.xaml
    /// </summary>
    public partial class SheetConfiguration : UserControl, IPage
    {
        /// <summary>
        /// Holds the page state bound by the XAML: the sheet rows, the name format choice and the
        /// visibility flags derived from Options.SheetMapping. Options must be set before Activate
        /// runs or any visibility property is read.
        /// </summary>
        public class ViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            public PublishingOptions Options;

            public bool SheetModeOff
            {
                get { return true; }
            }

            private ObservableItemCollection<ListElement> _List;
            /// <summary>
            /// Replaced as a whole and announced, so bindings pick up a newly built collection. The
            /// control sets it to null before each reload.
            /// </summary>
            public ObservableItemCollection<ListElement> List
            {
                get { return _List; }
                set
                {
                    _List = value;
                    OnPropertyChanged("List");
                }
            }

            /// <summary>
            /// True when sheets get a discipline either from a configured parameter or from a
            /// constant. Null and "" both count as unset.
            /// </summary>
            public bool DisciplineVisible
            {
                get
                {
                    return ((Options.SheetMapping.DisciplineParameter != "" && Options.SheetMapping.DisciplineParameter != null) ||
                        (Options.SheetMapping.ConstantDiscipline != "" && Options.SheetMapping.ConstantDiscipline != null));
                }
            }

            /// <summary>
            /// Unlike discipline, sub-discipline has no constant fallback, so only a configured
            /// parameter name makes this true.
            /// </summary>
            public bool SubDisciplineVisible
            {
                get
                {
                    return (Options.SheetMapping.SubDisciplineParameter != "" && Options.SheetMapping.SubDisciplineParameter != null);
                }
            }


            /// <summary>
            /// Always false, so the store-path column stays hidden even though every row carries
            /// FileStorePath.
            /// </summary>
            public bool FileStoreVisible
            {
                get
                {
                    return false;
                }
            }

            /// <summary>
            /// Order matters: the position in this array is the NameFormatIndex that
            /// GetCalbedexName switches on and that is stored in Options.NameFormatIndex.
            /// </summary>
            private string[] _NameFormats = new string[] { "Name", "Number", "Number - Name", "Name - Number" };


            /// <summary>
            /// One choice in a row's viewport list. ViewPortID 0 belongs to the leading &lt;no
            /// mapping&gt; entry, and Commit turns it into a null ActiveViewPortID.
            /// </summary>
            public class ViewPortElement
            {
                public string Name { get; set; }
                public string LevelName;
                public int ViewPortID;
            }

            /// <summary>
            /// One sheet row. Name, Number, ExternalID and ElementID are fixed when Activate builds
            /// it. Only LevelName and Discipline raise change events on set, and CalbedexName must
            /// be refreshed by calling OnPropertyChanged from outside.
            /// </summary>
            public class ListElement : System.ComponentModel.INotifyPropertyChanged
            {
                public void OnPropertyChanged(string propertyName)
                {
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                    }
                }

                public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

                public string ExternalID;
                public int ElementID;

                public string Name { get; set; }
                public string Number { get; set; }

                /// <summary>
                /// Static, so the rows of every ViewModel share it and it points at whichever
                /// ViewModel last ran Activate. It must be set before any CalbedexName is read.
                /// </summary>
                public static ViewModel parent;

                /// <summary>
                /// Computed on each read from the parent's current NameFormatIndex, so no formatted
                /// name is stored. For example, Name "Ground Floor", Number "A101" and index 3 give
                /// "Ground Floor - A101".
                /// </summary>
                public string CalbedexName
                {
                    get
                    {
                        return GetCalbedexName(Name, Number, parent.NameFormatIndex);
                    }
                }

                private string _LevelName;
                /// <summary>
                /// Compares before assigning so the event fires only on a real change. The viewport
                /// combo handler overwrites it with the chosen viewport's level.
                /// </summary>
                public string LevelName
                {
                    get
                    {
                        return _LevelName;
                    }
                    set
                    {
                        if (_LevelName != value)
                        {
                            _LevelName = value;
                            OnPropertyChanged("LevelName");
                        }
                    }
                }

                private string _Discipline;
                public string Discipline
                {
                    get
                    {
                        return _Discipline;
                    }
                    set
                    {
                        if (_Discipline != value)
                        {
                            _Discipline = value;
                            OnPropertyChanged("Discipline");
                        }
                    }
                }

                public string SubDiscipline
                {
                    get; set;
                }

                public List<ViewPortElement> ViewPortList
                {
                    get; set;
                }

                /// <summary>
                /// Index into ViewPortList, where 0 is &lt;no mapping&gt;. The combo may report -1,
                /// which ViewPortText and Commit treat as 0.
                /// </summary>
                public int SelectedViewPortIndex
                {
                    get; set;
                }

                /// <summary>
                /// A count above one means at least one mappable viewport besides &lt;no
                /// mapping&gt;, so the combo is offered. Otherwise it is Hidden and keeps its
                /// layout space.
                /// </summary>
                public System.Windows.Visibility ViewPortComboVisibility
                {
                    get
                    {
                        if (ViewPortList.Count > 1)
                        {
                            return System.Windows.Visibility.Visible;
                        }
                        else
                        {
                            return System.Windows.Visibility.Hidden;
                        }
                    }
                }

                /// <summary>
                /// A count of exactly one means only &lt;no mapping&gt; exists, so plain text shows
                /// instead. With more entries the text is Collapsed. ViewPortList must be set
                /// before either property is read.
                /// </summary>
                public System.Windows.Visibility ViewPortTextVisibility
                {
                    get
                    {
                        if (ViewPortList.Count == 1)
                        {
                            return System.Windows.Visibility.Visible;
                        }
                        else
                        {
                            return System.Windows.Visibility.Collapsed;
                        }
                    }
                }

                /// <summary>
                /// Falls back to the first entry when the index is negative, and to "" when the
                /// list is empty.
                /// </summary>
                public string ViewPortText
                {
                    get
                    {
                        if (ViewPortList.Count > 0)
                            return ViewPortList[SelectedViewPortIndex >= 0 ? SelectedViewPortIndex : 0].Name;
                        return "";
                    }
                }

                public string FileStorePath
                {
                    get; set;
                }

            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            public event System.EventHandler ReadyChanged;

            private bool _NextEnabled = false;
            /// <summary>
            /// Every set raises ReadyChanged, even when the value is unchanged, so listeners
            /// re-read NextEnabled. Activate sets it false at the start and true only after the
            /// list is built.
            /// </summary>
            public bool NextEnabled
            {
                get
                {
                    return _NextEnabled;
                }
                set
                {
                    _NextEnabled = value;
                    if (ReadyChanged != null)
                        ReadyChanged(this, null);
                }
            }

            private int _NameFormatIndex = 0;
            /// <summary>
            /// Position in NameFormats and the value GetCalbedexName switches on. Setting it does
            /// not refresh existing rows; cbNameFormat_SelectionChanged does that.
            /// </summary>
            public int NameFormatIndex
            {
                get
                {
                    return _NameFormatIndex;
                }
                set
                {
                    _NameFormatIndex = value;
                    OnPropertyChanged("NameFormatIndex");
                }
            }            

            public string[] NameFormats
            {
                get
                {
                    return _NameFormats;
                }
            }

            private void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                }
            }

            /// <summary>
            /// Has no condition: once the list is loaded, the page counts as ready.
            /// </summary>
            private void UpdateNextEnabled()
            {
                NextEnabled = true;
            }

            /// <summary>
            /// Activated when the page is activated.
            /// </summary>
            public void Activate(object odispatcher)
            {
                // Disabled first so Next is off for the whole time this method runs on the pool
                // thread.
                NextEnabled = false;
                // Load all the views

                                    Dictionary<string, ViewFragment> existing = new Dictionary<string, ViewFragment>();

                                    DrawingExportSettings drawing;
                                    try
                                    {
                                        // Server call made on the pool thread. drawing.Sheets
                                        // holds fragments published earlier, indexed below so each
                                        // sheet can find its previous viewport choice.
                                        drawing = Options.GetService().GetDrawingExportSettings(Options.BuildingID, Options.BuildingModelID);
                                    }
                                    catch (Exception)
                                    {
                                        // Next stays disabled; the page can be left with Previous.
                                        System.Windows.MessageBox.Show("Error communicating with server");
                                        return;
                                    }

                                    // A later fragment with the same ExternalID overwrites an
                                    // earlier one in the dictionary.
                                    if (drawing.Sheets != null)
                                        foreach (ViewFragment f in drawing.Sheets)
                                            existing[f.ExternalID] = f;

                // Must be set before List is assigned, because binding CalbedexName reads
                // parent.NameFormatIndex.
                ListElement.parent = this;
                NameFormatIndex = Options.NameFormatIndex;

                // The control passes its own Dispatcher as the thread-pool state object.
                System.Windows.Threading.Dispatcher dispatcher = (System.Windows.Threading.Dispatcher)odispatcher;
                System.Windows.Forms.MethodInvoker work = null;

                List<ListElement> views = new List<ListElement>();

                // Reads the Revit document inside dispatcher.Invoke, which blocks until the
                // delegate ends, so views is complete when the code after Invoke runs.
                work = delegate
                {
                    List<ViewSheet> list = DocumentHelper.GetViews<ViewSheet>(Options.Document, ViewType.DrawingSheet);

                    // Salt for DocumentHelper.HashElementGuid, so a stored selection can match
                    // either a viewport's UniqueId or its salted hash.
                    byte[] salt = System.Text.Encoding.UTF8.GetBytes(Options.ExternalID);
                    foreach (PublishingOptions.SheetSelectionObject sso in Options.Sheets)
                    {
                        // Sheets marked Delete get no row, and Commit therefore leaves their
                        // selection objects untouched.
                        if (sso.Operation != PublishingOptions.SheetSelectionObject.UpdateOperation.Delete)
                        {
                            ViewSheet sheet = Options.Document.GetElement(new ElementId(sso.ViewID)) as ViewSheet;

                            ListElement le = new ListElement()
                            {
                                ElementID = sheet.Id.IntegerValue,
                                Discipline = "",
                                ExternalID = sso.FragmentExternalID,
                                Name = sheet.Name,
                                Number = sheet.SheetNumber,
                                FileStorePath = "/Files/Upload"
                            };

                            string existingsolo = null;

                            ViewFragment vff;
                            // Looks up a previous fragment by the fragment ID first and then by
                            // the drawing ID. When both miss, vff ends null and existingsolo stays
                            // null.
                            if (existing.TryGetValue(sso.FragmentExternalID, out vff) || existing.TryGetValue(sso.DrawingUniqueID, out vff))
                            {
                                existingsolo = ViewSelection.StripExternalID(vff.GeometrySelection);
                            }

                            // Starts at <no mapping>. The loop moves it only when a viewport
                            // matches the stored selection.
                            le.SelectedViewPortIndex = 0;
                            le.ViewPortList = new List<ViewPortElement>();

                            // Always insert <no mapping> as an option
                            le.ViewPortList.Add(new ViewPortElement()
                            {
                                Name = "<no mapping>",
                                ViewPortID = 0                                
                            });

                            View Foundlevelview = null;
                            // Only mappable viewports become choices, in the order
                            // GetViewportsSimple yields them, each offset by one because <no
                            // mapping> sits at index 0.
                            foreach (SheetHelper.ViewportSimple viewport in SheetHelper.GetViewportsSimple(sheet, false))
                            {
                                if (viewport.Mappable)
                                {
                                    le.ViewPortList.Add(new ViewPortElement()
                                    {
                                        Name = viewport.View.Name,
                                        LevelName = viewport.View.GenLevel != null ? viewport.View.GenLevel.Name : null,
                                        ViewPortID = viewport.ElementID
                                    });

                                    // The first mappable viewport's view supplies the row's level
                                    // below, whichever viewport ends up selected.
                                    if (Foundlevelview == null)
                                    {
                                        Foundlevelview = viewport.View;
                                    }
                                    // If several viewports match, the last one wins. For example,
                                    // matches at the second and third mappable viewports leave
                                    // index 3.
                                    if (Options.Document.GetElement(new ElementId(viewport.ElementID)).UniqueId == existingsolo || DocumentHelper.HashElementGuid(Options.Document, viewport.ElementID, salt) == existingsolo)
                                    {
                                        le.SelectedViewPortIndex = le.ViewPortList.Count - 1;
                                    }
                                }
                            }

                            // A sheet with no earlier fragment defaults to its first mappable
                            // viewport, index 1. A sheet that had a fragment but matched nothing
                            // keeps <no mapping>.
                            if (le.SelectedViewPortIndex == 0 && le.ViewPortList.Count > 1 && vff == null)
                            {
                                le.SelectedViewPortIndex = 1;
                            }

                            // A configured parameter missing from this sheet leaves Discipline at
                            // "". The constant is used only when no parameter is configured at
                            // all (null or "").
                            if (Options.SheetMapping.DisciplineParameter != null && sheet.ParametersMap.Contains(Options.SheetMapping.DisciplineParameter))
                            {
                                le.Discipline = DocumentHelper.GetParameterValue(sheet.ParametersMap[Options.SheetMapping.DisciplineParameter], Options.Document);
                            }
                            else if (String.IsNullOrEmpty(Options.SheetMapping.DisciplineParameter))
                            {
                                le.Discipline = Options.SheetMapping.ConstantDiscipline;
                            }
                            // No constant fallback here: a missing or unconfigured parameter
                            // leaves SubDiscipline null.
                            if (Options.SheetMapping.SubDisciplineParameter != null && sheet.ParametersMap.Contains(Options.SheetMapping.SubDisciplineParameter))
                            {
                                le.SubDiscipline = DocumentHelper.GetParameterValue(sheet.ParametersMap[Options.SheetMapping.SubDisciplineParameter], Options.Document);
                            }

                            //Set the view to the level
                            if (Foundlevelview != null && Foundlevelview.GetType() != typeof(View) && Foundlevelview.GenLevel != null)
                            {
                                le.LevelName = Foundlevelview.GenLevel.Name;
                            }

                            views.Add(le);
                        }
                    }

                    // Raised once all sheets are read. These flags depend only on
                    // Options.SheetMapping, not on the rows.
                    OnPropertyChanged("SubDisciplineVisible");
                    OnPropertyChanged("DisciplineVisible");
                    OnPropertyChanged("FileStoreVisible");
                };

                dispatcher.Invoke(work);

                // Sorts descending by Name using string.CompareTo, so names "A1" and "B2" are
                // listed as "B2", "A1".
                views.Sort((x, y) => y.Name.CompareTo(x.Name));

                // Assigned on the pool thread after Invoke returns, so the List setter raises
                // PropertyChanged from there.
                List = new ObservableItemCollection<ListElement>(views);

                // Enabled only after List is assigned, so Next never becomes available over a null
                // List.
                UpdateNextEnabled();
            }
        }

        /// <summary>
        /// Passes through to the ViewModel, which is where Activate and the visibility properties
        /// read it.
        /// </summary>
        public PublishingOptions Options
        {
            get { return Context.Options; }
            set { Context.Options = value; }
        }

        public string Title
        {
            get { return "Sheet Setup"; }
        }

        /// <summary>
        /// Skipped when sheets are not exported, when there is no sheet list, or when every sheet
        /// is marked Delete, since Activate would then build an empty list.
        /// </summary>
        public bool SkipPage
        {
            get
            {
                if(Context.Options.ExportSheets && Context.Options.Sheets != null)
                    return Context.Options.Sheets.Count(x => x.Operation != PublishingOptions.SheetSelectionObject.UpdateOperation.Delete) == 0;
                return true;
            }
        }

        /// <summary>
        /// The ViewModel is the DataContext itself, so bindings and code-behind share one instance.
        /// </summary>
        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        public bool NextEnabled
        {
            get
            {
                return Context.NextEnabled;
            }
        }

        public SheetConfiguration()
        {
            InitializeComponent();
            Context = new ViewModel();
            Context.ReadyChanged += ContextReadyChanged;
        }

        /// <summary>
        /// Clears the rows before reloading so old sheets vanish while the pool thread works.
        /// ViewModel.Activate gets the control's Dispatcher to reach the UI thread.
        /// </summary>
        public void Activate()
        {
            Context.List = null;
            System.Threading.ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);
        }

        public event System.EventHandler ReadyChanged;

        /// <summary>
        /// Forwards the ViewModel's event, so the page's ReadyChanged fires every time NextEnabled
        /// is set.
        /// </summary>
        void ContextReadyChanged(object sender, System.EventArgs e)
        {
            if (ReadyChanged != null)
                ReadyChanged(sender, e);
        }

        /// <summary>
        /// Persist settings to Options
        /// </summary>
        public event VoidEventHandler CommitComplete;
        /// <summary>
        /// Does nothing unless a CommitComplete handler is attached. Rows are keyed by ElementID,
        /// which matches each sheet selection's ViewID.
        /// </summary>
        public void Commit()
        {
            if (CommitComplete != null)
            {
                Dictionary<int, int> lookupSolo = new Dictionary<int, int>();
                Dictionary<int, string> lookupStorepath = new Dictionary<int, string>();
                foreach (ViewModel.ListElement le in Context.List)
                {
                    // Max turns a -1 index from the combo into 0. Selecting <no mapping> yields
                    // ViewPortID 0.
                    lookupSolo[le.ElementID] = le.ViewPortList[System.Math.Max(0, le.SelectedViewPortIndex)].ViewPortID;
                    lookupStorepath[le.ElementID] = le.FileStorePath;
                }
                foreach (PublishingOptions.SheetSelectionObject sso in Context.Options.Sheets)
                {
                    // Selection objects without a row, such as those marked Delete, keep their
                    // previous values.
                    if (lookupSolo.ContainsKey(sso.ViewID))
                    {
                        // ID 0 becomes null, so only a real viewport ID is stored.
                        sso.ActiveViewPortID = (lookupSolo[sso.ViewID] > 0 ?(int?) lookupSolo[sso.ViewID] : null);
                        sso.FileStorePath = lookupStorepath[sso.ViewID];
                    }
                }

                Context.Options.NameFormatIndex = Context.NameFormatIndex;

                CommitComplete();
            }
        }

        /// <summary>
        /// Keeps a row's index and level in step with its combo. A -1 is ignored while the row
        /// already holds a valid index. A -1 on a row whose own index is negative resets the row to
        /// &lt;no mapping&gt; and notifies the binding.
        /// </summary>
        private void vpViewPorts_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            ViewModel.ListElement le = ((ComboBox)sender).DataContext as ViewModel.ListElement;

            int i = ((ComboBox)sender).SelectedIndex;

            if (le.SelectedViewPortIndex >= 0 && i < 0)
                return;

            le.SelectedViewPortIndex = i;

            if (le.SelectedViewPortIndex >= 0)
            {
                // The level follows the chosen viewport's view. The <no mapping> entry has no
                // LevelName, so choosing it sets LevelName to null.
                le.LevelName = le.ViewPortList[le.SelectedViewPortIndex].LevelName;
            }
            else
            {
                le.SelectedViewPortIndex = 0;
                le.OnPropertyChanged("SelectedViewPortIndex");
            }
        }

        /// <summary>
        /// Shows the rows as a tree preview using CalbedexName, so the preview follows the current
        /// name format.
        /// </summary>
        private void resultButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            FormViewTree displaytool = new FormViewTree("", Context.List.Select(x => new FormViewTree.Item() { Discipline = x.Discipline, SubDiscipline = x.SubDiscipline, Name = x.CalbedexName, Level = x.LevelName}));
            ModalWindowHelper.Instance.ShowDialogCentered(displaytool);
        }

        /// <summary>
        /// Ignored while loading, when NextEnabled is false, and when nothing was added. Otherwise
        /// every row re-raises CalbedexName so bindings re-read it with the new format index.
        /// </summary>
        private void cbNameFormat_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (Context.NextEnabled && e.AddedItems.Count > 0)
            {
                if (cbNameFormat.SelectedIndex >= 0)
                {
                    foreach (ViewModel.ListElement le in Context.List)
                    {
                        le.OnPropertyChanged("CalbedexName");
                    }
                }
            }
        }
        /// <summary>
        /// Maps a format index to a display name. With name "Plan" and number "A101", index 0 gives
        /// "Plan", 1 gives "A101" and 2 gives "A101 - Plan". A null number, or an index outside 0
        /// to 3, returns the name alone.
        /// </summary>
        public static string GetCalbedexName(string name, string number, int formatindex)
        {
            if (number == null)
                return name;
            switch (formatindex)
            {
                case 0:     //"Name"
                    return name;
                case 1:     //"Number",
                    return number;
                case 2:     //"Number - Name",
                    return number + " - " + name;
                case 3:     //"Name - Number"
                    return name + " - " + number;
                default:
                    return name;
            }
        }
    }
}
