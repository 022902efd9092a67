/*
 * Lets the user pick which 3D view, if any, is uploaded. Activation clears the list and queues
 * UpdateSettings on the thread pool. UpdateSettings uses the passed dispatcher to read the Revit
 * document on the UI thread. It builds the list with "<no 3D upload>" first and the active view
 * second, then preselects the view matching the previous upload or else the "{3D}" view. Changing
 * the selection recomputes NextEnabled, and that change is posted back as ReadyChanged and
 * forwarded by the control. Commit writes the chosen view's ID and name into the options, or nulls
 * for the no-upload entry, and raises CommitComplete.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using RevitPlugin.CADService;
using RevitPlugin.Components;

using Autodesk.Revit.DB;
using System.Text;
using System.Threading;

namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// <see cref="IPage"/> with <see cref="UserControl"/> for single selection of 3D geometry to send
    /// </summary>
    public partial class GeometrySelection : UserControl, IPage
    {
        /// <summary>
        /// Set Options on context
        /// </summary>
        public PublishingOptions Options
        {
            // Options live only on the view model, where UpdateSettings and Commit read them; this
            // property has no getter.
            set { Context.Options = value; }
        }

        /// <summary>
        /// <see cref="IPage"/> Title
        /// </summary>
        public string Title { get { return "3D Selection"; } }
        /// <summary>
        /// <see cref="IPage"/> SkipPage = !Options.Export3D
        /// </summary>
        public bool SkipPage { get { return !Context.Options.Export3D; } }

        /// <summary>
        /// Constructor
        /// </summary>
        public GeometrySelection()
        {
            InitializeComponent();
            // In the designer Context stays unset, so the view model and its event wiring exist
            // only at run time.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                Context = new ViewModel();
                Context.ReadyChanged += ContextReadyChanged;
                // Next starts disabled and becomes enabled only through a valid SelectedIndex.
                Context.NextEnabled = false;
                Context.CurrentViewEnabled = true;
            }
        }

        public void Activate()
        {
            // Clearing SelectionObjects empties the list while the background work gathers the
            // current views.
            Context.SelectionObjects = null;

            // The dispatcher is passed as the work item's state so UpdateSettings can run its
            // Revit calls back on the UI thread.
            ThreadPool.QueueUserWorkItem(Context.UpdateSettings, this.Dispatcher);
        }

        /// <summary>
        /// <see cref="ViewModel"/> context
        /// </summary>
        public ViewModel Context { get { return DataContext as ViewModel; } set { DataContext = value; } }

        /// <summary>
        /// <see cref="EventHandler"/> when context Ready state changes
        /// </summary>
        public event EventHandler ReadyChanged;
        /// <summary>
        /// <see cref="RoutedEventHandler"/> Prev clicked
        /// </summary>
        public event RoutedEventHandler PreviousClicked;

        private void ContextReadyChanged(object sender, EventArgs e)
        {
            if (ReadyChanged != null)
                ReadyChanged(sender, e);
        }

        private void PreviousClick(object sender, RoutedEventArgs e)
        {
            if (PreviousClicked != null)
                PreviousClicked(sender, e);
        }

        /// <summary>
        /// <see cref="IPage"/> NextEnabled
        /// </summary>
        public bool NextEnabled { get { return Context.NextEnabled; } }

        /// <summary>
        /// <see cref="VoidEventHandler"/> when Commit completes
        /// </summary>
        public event VoidEventHandler CommitComplete;

        /// <summary>
        /// <see cref="IPage"/> Commit triggers commitComplete
        /// </summary>
        public void Commit()
        {
            if (CommitComplete != null)
            {
                // Index 0 is the "<no 3D upload>" entry and -1 means nothing is selected, so both
                // leave View3DID and View3DName null. ConfirmStart reads a null View3DID as no 3D
                // view. The options change only when a CommitComplete listener is attached.
                var sel = Context.SelectedIndex > 0 ? Context.SelectionObjects[Context.SelectedIndex] : null;
                Context.Options.View3DID = sel == null ? null : sel.ViewID;
                Context.Options.View3DName = sel == null ? null : sel.Name;
                CommitComplete();
            }
        }


        /// <summary>
        /// <see cref="ViewModel"/> for this wizard <see cref="UserControl"/>
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Options to export
            /// </summary>
            public PublishingOptions Options;

            private bool _nextEnabled;
            private bool _currentViewEnabled;

            /// <summary>
            /// CreateOperation captures the synchronization context current when the view model is
            /// built, here in the control's constructor. Post then delivers ReadyChanged on that
            /// context even when NextEnabled is set from elsewhere.
            /// </summary>
            private AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);

            private ObservableItemCollection<SelectionObject> _selectionObjects;
            /// <summary>
            /// List holding drawing selections
            /// </summary>
            public ObservableItemCollection<SelectionObject> SelectionObjects
            {
                get { return _selectionObjects; }
                set
                {
                    if (_selectionObjects == value) return;
                    _selectionObjects = value;
                    OnPropertyChanged("SelectionObjects");
                }
            }

            void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            /// <summary>
            /// <see cref="INotifyPropertyChanged"/> implementation
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// <see cref="EventHandler"/> for <see cref="NextEnabled"/> change
            /// </summary>
            public event EventHandler ReadyChanged;
            /// <summary>
            /// Reference to currently active view
            /// </summary>
            public object CurrentView;

            /// <summary>
            /// NextEnabled <see cref="NextEnabled"/>
            /// </summary>
            public bool NextEnabled
            {
                get { return _nextEnabled; }
                set
                {
                    if (_nextEnabled == value) return;
                    _nextEnabled = value;
                    OnPropertyChanged("NextEnabled");
                    // Send background thread notification
                    _asyncOperation.Post(o =>
                    {
                        if (ReadyChanged != null)
                            ReadyChanged(null, null);
                    }, null);
                }
            }

            /// <summary>
            /// <see cref="RadioButton"/> IsEnabled CurrentView
            /// </summary>
            public bool CurrentViewEnabled
            {
                get { return _currentViewEnabled; }
                set
                {
                    if (_currentViewEnabled == value) return;
                    _currentViewEnabled = value;
                    OnPropertyChanged("CurrentViewEnabled");
                }
            }

            public bool FineWarningVisible
            {
                // True only when a real view (an index above 0) is selected and its detail level
                // is not Fine. The property has no backing field, so the SelectedIndex setter
                // raises its change.
                get { return SelectedIndex > 0 && SelectionObjects != null && !SelectionObjects[SelectedIndex].HighDetail; }
            }

            private bool _LinkWarningVisible;
            public bool LinkWarningVisible
            {
                get { return _LinkWarningVisible; }
                set
                {
                    if (value != _LinkWarningVisible)
                    {
                        _LinkWarningVisible = value;
                        OnPropertyChanged("LinkWarningVisible");
                    }
                }
            }

            private int _SelectedIndex;
            /// <summary>
            /// <see cref="ListBox"/> selected index
            /// </summary>
            public int SelectedIndex
            {
                get { return _SelectedIndex; }
                set
                {
                    if (_SelectedIndex == value) return;
                    _SelectedIndex = value;
                    // Next is enabled for any index from 0 up, including "<no 3D upload>". An
                    // index of -1, or a missing list, disables it.
                    NextEnabled = SelectionObjects != null && _SelectedIndex >= 0;
                    OnPropertyChanged("SelectedIndex");
                    OnPropertyChanged("FineWarningVisible");
                }
            }

            /// <summary>
            /// This runs on a thread pool thread. Only the salt is computed there; everything that
            /// touches the Revit document runs inside the Invoke below.
            /// </summary>
            internal void UpdateSettings(object odispatcher)
            {
                var selections = new List<SelectionObject>();
                // Entry 0 is always the no-upload choice with a null ViewID, so real views start
                // at index 1.
                selections.Add(new SelectionObject { Name = "<no 3D upload>", ViewID = null });
                var selected = -1;
                // The salt from the options' ExternalID lets HashGuid produce the hashed form of a
                // view guid for matching against older uploads.
                var salt = Encoding.UTF8.GetBytes(Options.ExternalID);
                int currentViewID = 0;

                ((System.Windows.Threading.Dispatcher)odispatcher).Invoke(() =>
                {
                    currentViewID = Options.Document.ActiveView.Id.IntegerValue;
                    foreach (var v in DocumentHelper.Get3DViews(Options.Document))
                    {
                        var ss = new SelectionObject { Name = v.Name, ViewID = v.Id.IntegerValue, Guid = v.UniqueId, HighDetail = v.DetailLevel == Autodesk.Revit.DB.ViewDetailLevel.Fine };
                        if (ss.ViewID == currentViewID)
                        {
                            ss.Name = "<active> " + ss.Name;
                            // The active view is moved to position 1 and preselected. Its
                            // "<active> " prefix means it can never match the "{3D}" check below.
                            selections.Insert(1, ss);
                            selected = 1;
                        }
                        else selections.Add(ss);
                    }

                    // The link warning shows whenever the document contains at least one Revit
                    // link type.
                    this.LinkWarningVisible = new FilteredElementCollector(Options.Document).OfCategory(BuiltInCategory.OST_RvtLinks).OfClass(typeof(RevitLinkType)).Count() > 0;

                    // find an preselect previously selected
                    // Fetch prev selected from cloud; a failed call counts as nothing uploaded
                    // before.
                    string prevGuid = null;
                    try { prevGuid = GetPreviousGuid(Options); } catch (Exception) { }
                    // Trace: active view at 1, "{3D}" at 3, previous upload at 5. The active view
                    // sets selected to 1, "{3D}" is skipped because selected is no longer -1, and
                    // the guid match then sets 5. A guid match always wins, and the last one wins
                    // if there are several. If the active view is not a 3D view, selected stays -1
                    // and "{3D}" is picked.
                    for (int i = 1; i < selections.Count; i++)
                    {
                        // Always default to '{3D}'
                        if (selected == -1 && selections[i].Name == "{3D}") selected = i;
                        // Hash guid the same way the plugin does it, backwards compatibility
                        if (selections[i].Guid == prevGuid || DocumentHelper.HashGuid(selections[i].Guid, salt) == prevGuid)
                        {
                            selected = i;
                        }
                    }
                    // The list is assigned before SelectedIndex so the setter's NextEnabled check
                    // sees the new list. If selected stays -1, Next remains disabled.
                    SelectionObjects = new ObservableItemCollection<SelectionObject>(selections);
                    SelectedIndex = selected;
                });
            }

            internal static string GetPreviousGuid(PublishingOptions Options)
            {
                // Finds the model with BuildingModelID among the building's models, then returns
                // its MainUpload's GeometrySelection after ViewSelection.StripExternalID. It
                // returns null when either the model or the upload is missing. Service exceptions
                // propagate to the caller, and UpdateSettings discards them.
                var building = Options.GetService().GetBuildingModels(Options.BuildingID).Where(x => x.ID == Options.BuildingModelID).FirstOrDefault();
                var prev3d = building == null ? null : building.MainUpload;
                if (prev3d == null) return null;
                return ViewSelection.StripExternalID(prev3d.GeometrySelection);
            }

            /// <summary>
            /// Object to represent a button in  a <see cref="ListBox"/>
            /// </summary>
            public class SelectionObject : INotifyPropertyChanged
            {
                private string _Name;
                public string Name
                {
                    get { return _Name; }
                    set
                    {
                        if (_Name == value) return;
                        _Name = value;
                        OnPropertyChanged("Name");
                    }
                }
                void OnPropertyChanged(string propertyName)
                {
                    if (PropertyChanged != null)
                    {
                        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                    }
                }

                public event PropertyChangedEventHandler PropertyChanged;

                /// <summary>
                /// These are plain fields without change notification; only Name raises
                /// PropertyChanged.
                /// </summary>
                public bool HighDetail;
                public int? ViewID;
                public string Guid;
            }
        }

    }
}
