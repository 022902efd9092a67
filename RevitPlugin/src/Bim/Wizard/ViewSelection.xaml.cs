/*
 * Wizard page where the user picks which Revit views to publish, or which sheets in sheet mode,
 * and sets a per-row action and a discipline mapping. Activate and Refresh queue
 * ViewModel.Activate on a pool thread. It fetches the server's drawing export settings, reads the
 * Revit document through the page's Dispatcher, builds one row per view or sheet, and appends rows
 * for uploads whose element is gone. NextEnabled stays false while this runs, and each flip raises
 * ReadyChanged, which the page forwards. Commit turns the selected rows into selection objects on
 * the shared PublishingOptions, checks the server's site limits, saves the discipline and
 * extra-column mapping, and then raises CommitComplete. The grid handlers edit the view model and
 * trigger a reload whenever parameter values must be read again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Controls.Primitives;
using RevitPlugin.Forms;
using Autodesk.Revit.DB;
using RevitPlugin.Components;
using System.ServiceModel;
using System.ServiceModel.Channels;
using RevitPlugin.CADService;


namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// Interaction logic for ViewSelection.xaml
    /// </summary>
    public partial class ViewSelection : UserControl, IPage
    {
        /// <summary>
        /// Write-only and forwarded to the view model, so it can only be set after the constructor
        /// has created Context.
        /// </summary>
        public PublishingOptions Options
        {
            set
            {
                Context.Options = value;
            }
        }

        public string Title
        {
            get
            {
                return Context.SheetMode ? "Sheet Selection" : "View Selection";
            }
        }

        public bool NextEnabled
        {
            get
            {
                return Context.NextEnabled;
            }
        }
        /// <summary>
        /// True when surroundings-only publishing is on, or when the kind this page handles (sheets
        /// in sheet mode, views otherwise) is either not exported or has no elements.
        /// </summary>
        public bool SkipPage
        {
            get
            {
                return Context.Options.SurroundingsOnly || (Context.SheetMode && (!Context.Options.ExportSheets || !Context.Options.HasAnySheets)) || (!Context.SheetMode && (!Context.Options.ExportViews || !Context.Options.HasAnyViews) );
            }
        }

        public event VoidEventHandler CommitComplete;
        public event EventHandler ReadyChanged;

        /// <summary>
        /// Passes the view model's ReadyChanged on to the wizard unchanged; as raised from
        /// NextEnabled, both sender and args are null.
        /// </summary>
        private void ContextReadyChanged(object sender, EventArgs e)
        {
            if (ReadyChanged != null)
                ReadyChanged(sender, e);
        }

        /// <summary>
        /// Runs only when a CommitComplete handler is attached. A server error or a drawing-limit
        /// breach shows a message and returns before CommitComplete, so the wizard stays on this
        /// page.
        /// </summary>
        public void Commit()
        {
            if (CommitComplete != null)
            {
                // The options' ExternalID bytes salt the hash that gives each row its
                // DrawingUniqueID.
                byte[] salt = Encoding.UTF8.GetBytes(Context.Options.ExternalID);
                // Rows for uploads missing from the model carry ElementID 0 and the server's
                // ExternalID, which is why the "if not hashed" variant is used here.
                var sel = Context.List.Where(x => x.IsSelected).Select(x => new PublishingOptions.SheetSelectionObject()
                {
                    ViewID = x.ElementID,
                    FragmentExternalID = x.ExternalID,
                    DrawingUniqueID = DocumentHelper.HashGuidIfNotHashed(x.ExternalID, salt),
                    ActiveViewPortID = null,
                    Operation =  x.Action,
                    Name = x.Name,
                    SheetNumber = x.SheetNumber
                }).ToList();

                // Sheet mode replaces Options.Sheets and view mode replaces Options.Views, so one
                // page never overwrites the other's selection.
                if (SheetMode)
                    Context.Options.Sheets = sel;
                else
                    Context.Options.Views = sel;

                // ExistingUploads is filled at the end of ViewModel.Activate; an empty or missing
                // map leaves the options' own value in place.
                if (Context.ExistingUploads != null && Context.ExistingUploads.Count > 0)
                {
                    Context.Options.ExistingUploads = Context.ExistingUploads;
                }

                // The limit check is skipped in view mode when sheets are also exported; in sheet
                // mode it always runs.
                if (!Context.Options.ExportSheets || SheetMode)
                {
                    // A null result means the restrictions could not be fetched, and the commit is
                    // abandoned.
                    var site_limitations = Context.Options.GetService().GetSiteRestrictions(Context.Options.BuildingID,Context.Options.BuildingModelID);
                    if (site_limitations == null)
                    {
                        MessageBox.Show("Error communicating with server");
                        return;
                    }
                    string error;
                    // ExceededMaxDrawings fills error with the text that is then shown to the
                    // user.
                    if (BuildingExplorer.BuildingExplorerExport.ExceededMaxDrawings(Context.Options, site_limitations, out error))
                    {
                        System.Windows.Forms.MessageBox.Show(error);
                        return;
                    }
                }

                {
                    // Copies the page's discipline choices and extra columns into the sheet or
                    // view mapping so the next Activate can restore them.
                    var mapping = SheetMode ? Context.Options.SheetMapping : Context.Options.ViewMapping;
                    mapping.ConstantDiscipline = Context.ConstantDisciplineValue;
                    mapping.DisciplineParameter = Context.DisciplineName;
                    mapping.SubDisciplineParameter = Context.SubDisciplineName;
                    var extra_parameters = SheetMode ? Context.Options.ExtraSheetParameters : Context.Options.ExtraViewParameters;
                    // The list is rebuilt from scratch: Extra1 is added before Extra2, so their
                    // order matches the column slots read back in Activate.
                    extra_parameters.Clear();
                    if (Context.Extra1Visible)
                        extra_parameters.Add(Context.Extra1Name);
                    if (Context.Extra2Visible)
                        extra_parameters.Add(Context.Extra2Name);
                }

                // Reached only after every check above has passed.
                CommitComplete();
            }
        }

        /// <summary>
        /// Clearing List first makes Activate treat this as a fresh load, so the initial selection
        /// comes from the saved sheet sets rather than from the old rows.
        /// </summary>
        public void Activate()
        {
            Context.List = null;
            Refresh();
        }

        /// <summary>
        /// Reloads without clearing List, so rows already ticked stay selected by ExternalID.
        /// </summary>
        public void Refresh()
        {
            // The Dispatcher is passed as the work item's state so that Activate can marshal Revit
            // and UI work back to this control's thread.
            ThreadPool.QueueUserWorkItem(Context.Activate, this.Dispatcher);
        }

        /// <summary>
        /// The view model lives in DataContext, so the XAML bindings and the Context property share
        /// one instance.
        /// </summary>
        public ViewSelection()
        {
            InitializeComponent();
            this.Context = new ViewModel();
            Context.ReadyChanged += ContextReadyChanged;
            // A HideSheetViews change must rebuild the rows, because hidden sheet views are
            // filtered out during Activate.
            Context.PropertyChanged += Context_PropertyChanged;
        }


        /// <summary>
        /// Cuts a string at its first '&lt;'. For example, "abc&lt;x&gt;" becomes "abc"; strings
        /// without '&lt;', and null, come back unchanged.
        /// </summary>
        public static string StripExternalID(string s)
        {
            if (s != null)
            {
                if (s.Contains("<"))
                    s = s.Substring(0, s.IndexOf("<"));
            }
            return s;
        }

        public bool SheetMode
        {
            get
            {
                return Context.SheetMode;
            }
            set
            {
                Context.SheetMode = value;
            }
        }

        /// <summary>
        /// Backed by DataContext; the cast fails if DataContext is ever set to something other than
        /// a ViewModel.
        /// </summary>
        public ViewModel Context
        {
            get
            {
                return (ViewModel)this.DataContext;
            }
            set
            {
                this.DataContext = value;
            }
        }

        /// <summary>
        /// Other view model properties update only through bindings; only HideSheetViews needs a
        /// reload.
        /// </summary>
        private void Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "HideSheetViews")
            {
                Refresh();
            }
        }

        /// <summary>
        /// The menu item's Tag is set in ctxMenu_Opened to 0 or 1, the header's offset from
        /// CustomColumnIndex; the matching extra column is hidden only if it is currently shown.
        /// </summary>
        private void butRemoveColumn_Click(object sender, RoutedEventArgs e)
        {
            int index = (int)((sender as MenuItem).Tag);
            if (Context.Extra1Visible && index == 0)
                Context.Extra1Visible = false;
            else if (Context.Extra2Visible && index == 1)
                Context.Extra2Visible = false;
        }

        /// <summary>
        /// Opens the parameter picker just below the control, then fills the first free
        /// extra-column slot with the chosen raw parameter name.
        /// </summary>
        private void butAddColumn_Click(object sender, RoutedEventArgs e)
        {
            var f = new FormNewColumn(Context.ViewParametersRaw);
            var pos = this.PointToScreen(new System.Windows.Point(100, 50));
            f.Left = pos.X;
            f.Top = pos.Y;
            ModalWindowHelper.Instance.ShowDialogCentered(f);
            // A negative Selected means no parameter was picked, and nothing changes.
            if (f.Selected < 0)
                return;
            if (!Context.Extra1Visible)
            {
                Context.Extra1Visible = true;
                Context.Extra1Name = Context.ViewParametersRaw[f.Selected];

            }
            else if (!Context.Extra2Visible)
            {
                Context.Extra2Visible = true;
                Context.Extra2Name = Context.ViewParametersRaw[f.Selected];
            }

            // Reloads so the new column is filled with each view's parameter value.
            Refresh();
        }

        /// <summary>
        /// Offers to save the ticked rows' element IDs as a sheet set; with no rows ticked the
        /// dialog is never shown.
        /// </summary>
        private void butSaveSet_Click(object sender, RoutedEventArgs e)
        {
            var f = new FormSaveSheetSet();
            f.SheetIDs = Context.List.Where(x => x.IsSelected).Select(x => x.ElementID).ToArray();
            f.SetDocument(Context.Options.Document);
            if (f.SheetIDs.Length > 0)
                ModalWindowHelper.Instance.ShowDialogCentered(f);
        }

        /// <summary>
        /// Decides which items show in the header context menu. Item 0 adds a column and is shown
        /// while a slot is free; item 1 removes a column and is shown only on the two extra-column
        /// headers.
        /// </summary>
        private void ctxMenu_Opened(object sender, RoutedEventArgs e)
        {
            var ctx = sender as ContextMenu;
            var dgch = ctx.PlacementTarget as DataGridColumnHeader;
            // The extra columns sit at display indexes 9 and 10. For example, a header at index 10
            // makes the remove item visible with Tag 10 - 9 = 1, which targets Extra2.
            bool isOnMainGrid = (dgch != null && dgch.DisplayIndex >= CustomColumnIndex && dgch.DisplayIndex <= (CustomColumnIndex+1));
            bool addColumnVisible = !Context.Extra1Visible || !Context.Extra2Visible;
            (ctx.Items[0] as MenuItem).Visibility = addColumnVisible ? Visibility.Visible : Visibility.Collapsed;
            (ctx.Items[1] as MenuItem).Visibility = isOnMainGrid ? Visibility.Visible : Visibility.Collapsed;
            // Tag is set only when the menu opened on a column header; elsewhere the remove item
            // is hidden anyway.
            if (dgch != null)
                (ctx.Items[1] as MenuItem).Tag = dgch.DisplayIndex - CustomColumnIndex;
            // The menu is collapsed entirely when neither item applies.
            ctx.Visibility = (addColumnVisible || isOnMainGrid) ? Visibility.Visible : Visibility.Collapsed;
        }


        /// <summary>
        /// Display index of the first extra column in the main grid; the second one is at
        /// CustomColumnIndex + 1.
        /// </summary>
        const int CustomColumnIndex = 9;
        /// <summary>
        /// Clicking one row's checkbox applies its new state to every row selected in the grid, so
        /// several rows can be ticked at once.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            var cb = sender as CheckBox;
            if (cb != null)
            {
                if (cb.IsChecked != null)
                {
                    foreach (var row in dataGrid1.SelectedItems)
                    {
                        (row as ViewModel.ListElement).IsSelected = cb.IsChecked.Value;
                    }
                    // Re-enables Next on a pool thread; the setter posts ReadyChanged back through
                    // the view model's captured synchronization context.
                    ThreadPool.QueueUserWorkItem(Context.UpdateNextEnabled);
                }
            }
        }

        /// <summary>
        /// Handles both mapping combo boxes. While NextEnabled is false, Activate is still loading
        /// and setting the indexes itself, so those changes are ignored.
        /// </summary>
        private void ComboBox_SelectionChanged(object objsender, SelectionChangedEventArgs e)
        {
            var sender = (ComboBox)objsender;
            if (!Context.NextEnabled || e.AddedItems.Count < 1)
                return;

            bool changed = false;
            // Index 0 is the placeholder entry of either list and maps to null; any other choice
            // maps to the parameter name.
            string mapping = (e.AddedItems.Count == 0 || sender.SelectedIndex == 0) ? null : e.AddedItems[0].ToString();
            var m = SheetMode ? Context.Options.SheetMapping : Context.Options.ViewMapping;
            if (sender == cbDiscipline)
            {
                if (mapping != null && sender.SelectedIndex == 0)
                    mapping = null;
                // In the discipline box, index 0 switches to a constant discipline value; leaving
                // it clears that constant.
                Context.ConstantDisciplineVisible = sender.SelectedIndex == 0;
                if (!Context.ConstantDisciplineVisible)
                    Context.ConstantDisciplineValue = null;
                if (m.DisciplineParameter != mapping)
                    changed = true;
                m.DisciplineParameter = mapping;
            }
            else
            {
                if (m.SubDisciplineParameter != mapping)
                    changed = true;
                m.SubDisciplineParameter = mapping;
                m.ConstantDiscipline = Context.ConstantDisciplineValue;
            }

            // Reloads only when the mapped parameter actually changed, because the row values must
            // be read again from the new parameter.
            if (changed)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Opens a preview of the row's Revit view. Rows for uploads with no element in the model
        /// have ElementID 0 and are skipped.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs rea)
        {
            var b = sender as Button;
            var d = b.DataContext as ViewModel.ListElement;
            if (d != null && d.ElementID > 0)
            {
                var f = new FormViewPreview(Context.Options.Document, Context.Options.Document.GetElement(new ElementId(d.ElementID)) as View);
                ModalWindowHelper.Instance.ShowDialogCentered(f);
            }

        }

        /// <summary>
        /// Bound state for the page. Activate rebuilds the rows, and the properties raise
        /// PropertyChanged so the grid, combo boxes and extra columns follow.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Captures the synchronization context current when the view model is created, so
            /// ReadyChanged is posted there even when NextEnabled is set from a pool thread.
            /// </summary>
            AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);
            bool _NextEnabled = false;
            /// <summary>
            /// Raises PropertyChanged synchronously on the caller's thread but raises ReadyChanged
            /// asynchronously; both fire only on an actual change.
            /// </summary>
            public bool NextEnabled
            {
                get
                {
                    return _NextEnabled;
                }
                set
                {
                    if (_NextEnabled != value)
                    {
                        _NextEnabled = value;
                        OnPropertyChanged("NextEnabled");
                        _asyncOperation.Post((state) =>
                        {
                            if (ReadyChanged != null)
                                ReadyChanged(null, null);
                        }, null);

                    }
                }
            }
            public PublishingOptions Options { get; set; }
            public Dictionary<string,string> ExistingUploads { get; set; }
            ObservableItemCollection<ListElement> _List;
            public ObservableItemCollection<ListElement> List
            {
                get
                {
                    return _List;
                }
                set
                {
                    _List = value;
                    OnPropertyChanged("List");
                }
            }

            /// <summary>
            /// Changing this makes the page call Refresh, which drops views that have a "Sheet
            /// Name" parameter when it is true.
            /// </summary>
            bool _HideSheetViews;
            public bool HideSheetViews
            {
                get
                {
                    return _HideSheetViews;
                }
                set
                {
                    _HideSheetViews = value;
                    OnPropertyChanged("HideSheetViews");
                }
            }

            bool _SheetMode;
            public bool SheetMode
            {
                get
                {
                    return _SheetMode;
                }
                set
                {
                    _SheetMode = value;
                    OnPropertyChanged("SheetMode");
                    OnPropertyChanged("SheetMode");
                }
            }

            public bool SheetModeOff { get { return false; } }

            /// <summary>
            /// True while at least one of the two extra-column slots is free; both Extra visibility
            /// setters raise it.
            /// </summary>
            public bool AddColumnEnabled
            {
                get
                {
                    return !Extra1Visible || !Extra2Visible;
                }
            }


            string _DisciplineName;
            public string DisciplineName
            {

                set
                {
                    _DisciplineName = value;
                    OnPropertyChanged("DisciplineName");
                }
                get
                {
                    return _DisciplineName;
                }
            }
            public bool DisciplineVisible
            {
                get
                {
                    return !ConstantDisciplineVisible;
                }
            }

            string _SubDisciplineName;
            public string SubDisciplineName
            {

                set
                {
                    _SubDisciplineName = value;
                    OnPropertyChanged("SubDisciplineName");
                    OnPropertyChanged("SubDisciplineColumnName");
                    OnPropertyChanged("SubDisciplineVisible");
                }
                get
                {
                    return _SubDisciplineName;
                }
            }
            /// <summary>
            /// False for both null and empty names, so an empty subdiscipline mapping hides its
            /// column.
            /// </summary>
            public bool SubDisciplineVisible
            {
                get
                {
                    return _SubDisciplineName != "" && _SubDisciplineName != null;
                }
            }
            public string DisciplineColumnName
            {
                get
                {
                    return "Discipline";
                }
            }
            public string SubDisciplineColumnName
            {
                get
                {
                    return "Subdiscipline";
                }
            }

            /// <summary>
            /// Position in ViewParametersMain, where 0 is the "&lt;Constant value&gt;" entry that
            /// Activate prepends.
            /// </summary>
            int _DisciplineIndex = 0;
            public int DisciplineIndex
            {
                set
                {
                    _DisciplineIndex = value;
                    OnPropertyChanged("DisciplineIndex");
                }
                get
                {
                    return _DisciplineIndex;
                }
            }

            /// <summary>
            /// Position in ViewParameters, where 0 is the "&lt;blank&gt;" entry.
            /// </summary>
            int _SubDisciplineIndex = 0;
            public int SubDisciplineIndex
            {

                set
                {
                    _SubDisciplineIndex = value;
                    OnPropertyChanged("SubDisciplineIndex");
                }
                get
                {
                    return _SubDisciplineIndex;
                }
            }

            /// <summary>
            /// Raises DisciplineVisible as well, because that property is its negation.
            /// </summary>
            bool _ConstantDisciplineVisible;
            public bool ConstantDisciplineVisible
            {
                get
                {
                    return _ConstantDisciplineVisible;
                }
                set
                {
                    if (_ConstantDisciplineVisible != value)
                    {
                        _ConstantDisciplineVisible = value;
                        OnPropertyChanged("ConstantDisciplineVisible");
                        OnPropertyChanged("DisciplineVisible");
                    }
                }
            }


            string _ConstantDisciplineValue;
            public string ConstantDisciplineValue
            {
                get
                {
                    return _ConstantDisciplineValue;
                }
                set
                {
                    if (_ConstantDisciplineValue != value)
                    {
                        _ConstantDisciplineValue = value;
                        OnPropertyChanged("ConstantDisciplineValue");
                    }
                }
            }

            string _Message = "";
            public string Message
            {
                set
                {
                    _Message = value;
                    OnPropertyChanged("Message");
                }
                get
                {
                    return _Message;
                }
            }

            bool _Extra1Visible;
            public bool Extra1Visible
            {
                get
                {
                    return _Extra1Visible;
                }
                set
                {
                    if (_Extra1Visible != value)
                    {
                        _Extra1Visible = value;
                        OnPropertyChanged("Extra1Visible");
                        OnPropertyChanged("AddColumnEnabled");
                    }
                }
            }

            bool _Extra2Visible;
            public bool Extra2Visible
            {
                get
                {
                    return _Extra2Visible;
                }
                set
                {
                    if (_Extra2Visible != value)
                    {
                        _Extra2Visible = value;
                        OnPropertyChanged("Extra2Visible");
                        OnPropertyChanged("AddColumnEnabled");
                    }
                }
            }

            string _Extra1Name;
            public string Extra1Name
            {
                get
                {
                    return _Extra1Name;
                }
                set
                {
                    if (_Extra1Name != value)
                    {
                        _Extra1Name = value;
                        OnPropertyChanged("Extra1Name");
                    }
                }
            }

            string _Extra2Name;
            public string Extra2Name
            {
                get
                {
                    return _Extra2Name;
                }
                set
                {
                    if (_Extra2Name != value)
                    {
                        _Extra2Name = value;
                        OnPropertyChanged("Extra2Name");
                    }
                }
            }

            /// <summary>
            /// Raw view parameter names with no placeholder entry. Set only by Activate, and it
            /// stays null until the first load has run.
            /// </summary>
            List<string> _ViewParametersRaw;
            public List<string> ViewParametersRaw
            {
                get
                {
                    return _ViewParametersRaw;
                }
            }

            List<string> _ViewParameters = new List<string>();
            public List<string> ViewParameters
            {
                get
                {
                    return _ViewParameters;
                }
                set
                {
                    _ViewParameters = value;
                    OnPropertyChanged("ViewParameters");
                }
            }

            List<string> _ViewParametersMain;
            public List<string> ViewParametersMain
            {
                get
                {
                    return _ViewParametersMain;
                }
                set
                {
                    _ViewParametersMain = value;
                    OnPropertyChanged("ViewParametersMain");
                }
            }
            
            /// <summary>
            /// Raised on the calling thread, which may be a pool thread when Activate sets List or
            /// NextEnabled.
            /// </summary>
            void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public event EventHandler ReadyChanged;

            /// <summary>
            /// Shared by all instances but reset to -1 by every constructor, so the first Activate
            /// of a new view model always unpacks the selection info.
            /// </summary>
            static int? StaticLastBuildingModelID = -1;
            /// <summary>
            /// Per-instance marker. When the building model differs from the last load, the rows
            /// are dropped and the extra columns are reloaded from the options.
            /// </summary>
            int? LastBuildingModelID = -1;

            public ViewModel()
            {
                StaticLastBuildingModelID = -1;
            }

            /// <summary>
            /// Runs on a pool thread with the page's Dispatcher as its argument. Server calls and
            /// map building happen here; Revit reads and row building run in a Dispatcher.Invoke;
            /// rows for vanished uploads are then added and the list is published.
            /// </summary>
            public void Activate(object odispatcher)
            {

                // Keeps Next disabled, and makes the combo box handler ignore the index changes
                // made below, until the new list is in place.
                this.NextEnabled = false;
                // Must match the salt used in Commit so that hashed IDs compare equal.
                byte[] salt = Encoding.UTF8.GetBytes(Options.ExternalID);
                var existing_uploads = new Dictionary<string, string>();
                var sheetsmap = new Dictionary<string, ViewFragment>();
                var viewmap = new Dictionary<string, ViewFragment>();
                var active_guid = "";
                #region Propagating changes
                {
                    DrawingExportSettings response;
                    try
                    {
                        response = Options.GetService().GetDrawingExportSettings(Options.BuildingID,Options.BuildingModelID);
                    }
                    catch (Exception)
                    {
                        // Next stays disabled; the page can be left with Previous.
                        MessageBox.Show("Error communicating with server");
                        return;
                    }
                    // The ExternalIDs of the chosen kind must be distinct, because Dictionary.Add
                    // throws on a repeated key; the two maps below use the indexer, so a later
                    // duplicate overwrites an earlier one.
                    foreach (var r in SheetMode ? response.Sheets : response.Views)
                    {
                        existing_uploads.Add(r.ExternalID, r.SheetName);
                    }
                    // Both maps are filled whatever the mode, because a row is matched against
                    // either map when its last upload date is looked up.
                    foreach (var r in response.Sheets)
                    {
                        sheetsmap[r.ExternalID] = r;
                    }
                    foreach (var r in response.Views)
                    {
                        viewmap[r.ExternalID] = r;
                    }

                    var bm = response.BuildingModel;

                    // Picks the newest upload's geometry selection. For example, a main upload at
                    // 10:00 and a newest sheet at 11:00 select the sheet's. When there is no main
                    // upload, the value stays null and active_guid stays empty.
                    ViewFragment lastGeomSource = bm != null ? bm.MainUpload : null;
                    if (response.Sheets.Count > 0)
                    {
                        // OrderBy followed by Last yields the entry with the latest UploadedDate.
                        var lastSheetMapped = response.Sheets.OrderBy(x => x.UploadedDate).Last();
                        if (lastGeomSource != null && lastSheetMapped.UploadedDate > lastGeomSource.UploadedDate)
                        {
                            lastGeomSource = lastSheetMapped;
                        }
                    }
                    if (response.Views.Count > 0)
                    {
                        var lastViewMapped = response.Views.OrderBy(x => x.UploadedDate).Last();
                        if (lastGeomSource != null && lastViewMapped.UploadedDate > lastGeomSource.UploadedDate)
                        {
                            lastGeomSource = lastViewMapped;
                        }
                    }

                    if (lastGeomSource != null)
                        active_guid = lastGeomSource.GeometrySelection;
                    // Unpacks the saved selection only once per building model for all instances,
                    // so the user's later choices are not overwritten on every Refresh.
                    if (StaticLastBuildingModelID != Options.BuildingModelID)
                    {
                        StaticLastBuildingModelID = Options.BuildingModelID;
                        Options.UnpackSelectionInfo(active_guid);
                    }

                    // Clearing List here means the selection is seeded from sheet sets again,
                    // instead of being carried over from another model's rows.
                    if (LastBuildingModelID != Options.BuildingModelID)
                    {
                        List = null;
                        var extra_parameters = SheetMode ? Options.ExtraSheetParameters : Options.ExtraViewParameters;
                        Extra1Visible = extra_parameters.Count > 0;
                        Extra2Visible = extra_parameters.Count > 1;
                        if (Extra1Visible)
                            Extra1Name = extra_parameters[0];
                        if (Extra2Visible)
                            Extra2Name = extra_parameters[1];
                    }
                    LastBuildingModelID = Options.BuildingModelID;
                }
                #endregion

                // Captured before the dispatcher call, so the mapping read inside matches the mode
                // at the start of this run.
                var mapping = SheetMode ? Options.SheetMapping : Options.ViewMapping;
                var views = new List<ListElement>();
                ((Dispatcher)odispatcher).Invoke(new System.Windows.Forms.MethodInvoker(
                    () =>
                    {
                        // All Revit document access below runs on the dispatcher's thread, not on
                        // the pool thread.
                        var result = DocumentHelper.GetAllViews(Options.Document, SheetMode, !SheetMode);
                        this._ViewParametersRaw = DocumentHelper.GetViewParameters(result, false, true, true);
                        // The subdiscipline list gets "<blank>" at index 0, and the main
                        // discipline list gets "<Constant value>" there; the combo box handler
                        // treats index 0 of either as no parameter.
                        var disciplineParameters = new List<string>() { "<blank>" };
                        disciplineParameters.AddRange(_ViewParametersRaw);
                        this.ViewParameters = disciplineParameters;

                        disciplineParameters = new List<string>() { "<Constant value>" };
                        disciplineParameters.AddRange(_ViewParametersRaw);
                        this.ViewParametersMain = disciplineParameters;

                        this.ConstantDisciplineValue = mapping.ConstantDiscipline;
                        this.DisciplineName = mapping.DisciplineParameter;
                        this.SubDisciplineName = mapping.SubDisciplineParameter;
                        // IndexOf returns -1 for a name that is missing or null, and Math.Max
                        // turns that into 0. A mapping with no discipline parameter therefore
                        // selects "<Constant value>", and the next line shows the constant field.
                        this.DisciplineIndex = Math.Max(0, this.ViewParametersMain.IndexOf(DisciplineName));
                        this.SubDisciplineIndex = Math.Max(0, this.ViewParameters.IndexOf(SubDisciplineName));
                        this.ConstantDisciplineVisible = DisciplineIndex == 0;
                        HashSet<string> previously_selected = new HashSet<string>();
                        // On a fresh load, sheet mode preselects the sheets of the option's saved
                        // sheet sets by UniqueId; on a reload, the rows currently ticked keep
                        // their selection.
                        if (List == null || List.Count == 0)
                        {
                            if (SheetMode && Options.SheetSets != null)
                            {
                                ((Dispatcher)odispatcher).Invoke(new System.Windows.Forms.MethodInvoker(
                                    () =>
                                    {
                                        var sheetsets = DocumentHelper.GetSheetSets(Options.Document);
                                        foreach (var name in Options.SheetSets)
                                        {
                                            var sheetset = sheetsets.Where(x => x.Name == name).FirstOrDefault();
                                            if (sheetset != null)
                                            {
                                                foreach (View v in sheetset.Views)
                                                {
                                                    // Only sheet members of a set are taken; other views
                                                    // in the set are ignored.
                                                    if (v is ViewSheet || v.ViewType == ViewType.DrawingSheet)
                                                        previously_selected.Add(v.UniqueId);
                                                }
                                            }
                                        }
                                    }));
                            }
                        }
                        else
                        {
                            foreach (var v in List)
                            {
                                if (v.IsSelected)
                                    previously_selected.Add(v.ExternalID);
                            }
                        }

                        // Builds one row per Revit view or sheet. Each row is matched to a
                        // previous upload by its raw UniqueId or its salted hash.
                        foreach (var v in result)
                        {
                            var le = new ListElement() { ElementID = v.Id.IntegerValue, Name = v.Name, IsSelected = false };
                            le.Discipline = null;
                            le.ExternalID = v.UniqueId;

                            if (previously_selected.Contains(le.ExternalID))
                                le.IsSelected = true;

                            var vas = v as View;
                            le.LastUpload = "";
                            ViewFragment sr;
                            var hashed_unique_id = DocumentHelper.HashGuid(le.ExternalID, salt);
                            // The raw ID is tried in both maps before the hashed one; a match
                            // gives the row its last upload time in local time, for example
                            // "2021-03-04 15:07".
                            if (sheetsmap.TryGetValue(le.ExternalID, out sr) || viewmap.TryGetValue(le.ExternalID, out sr) ||
                                sheetsmap.TryGetValue(hashed_unique_id, out sr) || viewmap.TryGetValue(hashed_unique_id, out sr))
                            {
                                le.LastUpload = sr.UploadedDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                            }


                            le.ActionList = new List<PublishingOptions.SheetSelectionObject.UpdateOperation>();
                            // An element uploaded before offers Update, then Delete; a new one
                            // offers only New. The first entry becomes the default action.
                            if (existing_uploads.ContainsKey(le.ExternalID) || existing_uploads.ContainsKey(hashed_unique_id))
                            {
                                le.ActionList.Add(PublishingOptions.SheetSelectionObject.UpdateOperation.Update);
                                le.ActionList.Add(PublishingOptions.SheetSelectionObject.UpdateOperation.Delete);
                            }
                            else
                            {
                                le.ActionList.Add(PublishingOptions.SheetSelectionObject.UpdateOperation.New);
                            }

                            le.Action = le.ActionList[0];

                            if (v is ViewSheet)
                            {
                                // Each sheet still in the model is removed from sheetsmap, so that
                                // after the loop the map holds only uploads whose sheet is gone.
                                var vs = v as ViewSheet;
                                vas = null;
                                le.SheetNumber = vs.SheetNumber;
                                // Ignoring previously known sheets
                                sheetsmap.Remove(le.ExternalID);
                                sheetsmap.Remove(hashed_unique_id);
                            }
                            else
                            {
                                le.ViewType = v.ViewType.ToString();
                                if (vas != null && vas.GenLevel != null)
                                    le.LevelName = vas.GenLevel.Name;

                                // Removal happens before the HideSheetViews filter, so a hidden
                                // view never reappears as a Delete row for a vanished upload.
                                viewmap.Remove(le.ExternalID);
                                viewmap.Remove(hashed_unique_id);
                                if (HideSheetViews && v.ParametersMap.Contains("Sheet Name"))
                                    continue;
                            }

                            // The row is added before its parameter values are read; the
                            // assignments below still reach it, because the list holds the same
                            // object.
                            views.Add(le);

                            if (v.ParametersMap.Contains(DisciplineName))
                            {
                                le.Discipline = DocumentHelper.GetParameterValue(v.ParametersMap[DisciplineName], Options.Document);
                            }
                            if (v.ParametersMap.Contains(SubDisciplineName))
                            {
                                le.SubDiscipline = DocumentHelper.GetParameterValue(v.ParametersMap[SubDisciplineName], Options.Document);
                            }
                            if (Extra1Visible && v.ParametersMap.Contains(Extra1Name))
                            {
                                le.Extra1 = DocumentHelper.GetParameterValue(v.ParametersMap[Extra1Name], Options.Document);
                            }
                            if (Extra2Visible && v.ParametersMap.Contains(Extra2Name))
                            {
                                le.Extra2 = DocumentHelper.GetParameterValue(v.ParametersMap[Extra2Name], Options.Document);
                            }
                        }
                    }));

                // Adding known previously uploaded views that don't exist in revit anymore
                foreach (var v in (SheetMode ? sheetsmap : viewmap).Values)
                {
                    // Rows for uploads whose element is gone get ElementID 0, offer only Delete
                    // and start selected, so they are removed unless the user unticks them.
                    var le = new ListElement() { ElementID = 0, Name = v.SheetName, Discipline = null, ExternalID = v.ExternalID, LastUpload = v.UploadedDate.ToLocalTime().ToString("yyyy-MM-dd HH:mm") };
                    le.ActionList = new List<PublishingOptions.SheetSelectionObject.UpdateOperation>() { PublishingOptions.SheetSelectionObject.UpdateOperation.Delete };
                    le.IsSelected = true;
                    le.Action = le.ActionList[0];
                    views.Add(le);
                }

                // Moves selected rows to the top. List.Sort is not stable, so the built order
                // within each group is not kept.
                views.Sort((x, y) => y.IsSelected.CompareTo(x.IsSelected));
                List = new ObservableItemCollection<ListElement>(views);
                // Sets NextEnabled to true, which posts ReadyChanged; the wizard can then move on.
                UpdateNextEnabled();
                ExistingUploads = existing_uploads;
            }

            /// <summary>
            /// The parameter lets it serve directly as a ThreadPool work item; it unconditionally
            /// enables Next.
            /// </summary>
            internal void UpdateNextEnabled(object o = null)
            {
                NextEnabled = true;
            }

            /// <summary>
            /// One grid row: a Revit view or sheet, or a previous upload with no element (ElementID
            /// 0), with the actions the user may pick for it.
            /// </summary>
            public class ListElement : INotifyPropertyChanged
            {
                public void OnPropertyChanged(string propertyName)
                {
                    if (PropertyChanged != null)
                        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }

                public event PropertyChangedEventHandler PropertyChanged;

                bool _IsSelected;
                /// <summary>
                /// Raises ViewActionText along with IsSelected whenever the value actually changes.
                /// </summary>
                public bool IsSelected
                {
                    get
                    {
                        return _IsSelected;
                    }
                    set
                    {
                        if (_IsSelected != value)
                        {
                            _IsSelected = value;
                            // A row with no action list and no element can never stay selected.
                            if (ActionList == null && ElementID == 0)
                                _IsSelected = false;
                            OnPropertyChanged("IsSelected");
                            OnPropertyChanged("ViewActionText");
                        }
                    }
                }

                public string Discipline { get; set; }
                public string SubDiscipline { get; set; }
                public string Name { get; set; }
                public string ViewType { get; set; }
                public string SheetNumber { get; set; }

                string _LevelName;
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

                public List<PublishingOptions.SheetSelectionObject.UpdateOperation> ActionList { get; set; }
                public PublishingOptions.SheetSelectionObject.UpdateOperation Action { get; set; }
                public string LastUpload { get; set; }
                public string Extra1 { get; set; }
                public string Extra2 { get; set; }
                public string ExternalID;
                public int ElementID;

                /// <summary>
                /// Only rows backed by a Revit element (positive ElementID) can be previewed,
                /// matching the check in Button_Click.
                /// </summary>
                public bool CanPreview
                {
                    get
                    {
                        return ElementID > 0;
                    }
                }
            }
        }
    }
}
