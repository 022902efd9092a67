/*
 * Wizard page where the user picks what to publish: the base 3D model, views, sheets with optional
 * sheet sets, rooms by phase, and a design option. Activate runs the view model's Activate on a
 * thread-pool thread, handing it the page's Dispatcher. That method queries the service for
 * earlier uploads off the UI thread, then returns to the UI thread to read Revit document elements
 * and fill the lists. Checkbox changes are forwarded as ReadyChanged so the host can re-read
 * NextEnabled, and Commit copies the choices into the shared PublishingOptions before raising
 * CommitComplete.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Threading;
using RevitPlugin.BuildingExplorer;
using Autodesk.Revit.DB;

namespace RevitPlugin.Bim.Wizard
{
    public partial class Agenda : System.Windows.Controls.UserControl, IPage
    {
        /// <summary>
        /// Bound as the page's DataContext. Each setter raises PropertyChanged only on a real
        /// change, except DesignOptionsEnabled, which always raises.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// Read and written through the page's Options property; it must be set before Activate
            /// or Commit use it.
            /// </summary>
            public PublishingOptions Options;

            void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }

            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Index into RoomPhases: 0 is '&lt;None&gt;', 1 is '&lt;All&gt;', and higher values
            /// are phase names. Activate sets it to 1.
            /// </summary>
            private int _SelectedRoomPhaseIndex;
            public int SelectedRoomPhaseIndex
            {
                get
                {
                    return _SelectedRoomPhaseIndex;
                }
                set
                {
                    if (value != _SelectedRoomPhaseIndex)
                    {
                        _SelectedRoomPhaseIndex = value;
                        OnPropertyChanged("SelectedRoomPhaseIndex");
                    }
                }
            }

            private List<string> _RoomPhases;
            public List<string> RoomPhases
            {
                get
                {
                    return _RoomPhases;
                }
                set
                {
                    if (value != _RoomPhases)
                    {
                        _RoomPhases = value;
                        OnPropertyChanged("RoomPhases");
                    }
                }
            }

            /// <summary>
            /// Stays Collapsed unless the document has at least one design option; Commit reads it
            /// to decide whether the selected design option is used.
            /// </summary>
            private System.Windows.Visibility _DesignOptionsEnabled = System.Windows.Visibility.Collapsed;
            public System.Windows.Visibility DesignOptionsEnabled
            {
                get
                {
                    return _DesignOptionsEnabled;
                }
                set
                {
                    _DesignOptionsEnabled = value;
                    OnPropertyChanged("DesignOptionsEnabled");
                }
            }

            private int _SelectedDesignOptionIndex;
            public int SelectedDesignOptionIndex
            {
                get
                {
                    return _SelectedDesignOptionIndex;
                }
                set
                {
                    if (value != _SelectedDesignOptionIndex)
                    {
                        _SelectedDesignOptionIndex = value;
                        OnPropertyChanged("SelectedDesignOptionIndex");
                    }
                }
            }

            private List<string> _DesignOptions;
            public List<string> DesignOptions
            {
                get
                {
                    return _DesignOptions;
                }
                set
                {
                    if (value != _DesignOptions)
                    {
                        _DesignOptions = value;
                        OnPropertyChanged("DesignOptions");
                    }
                }
            }

            /// <summary>
            /// LastMainUpload.Value is read only when BasicsEnabled is true, and Activate sets
            /// BasicsEnabled only when LastMainUpload has a value. The only change notification for
            /// this property is the explicit one at the end of Activate.
            /// </summary>
            public string BasicsText
            {
                get
                {
                    return "Base model - " + (BasicsEnabled ? "last uploaded " + LastMainUpload.Value.ToLocalTime().ToString("d MMM yyyy HH:mm") : "required for new file");
                }
            }

            private bool _BasicsChecked;
            public bool BasicsChecked
            {
                get
                {
                    return _BasicsChecked;
                }
                set
                {
                    if (value != _BasicsChecked)
                    {
                        _BasicsChecked = value;
                        OnPropertyChanged("BasicsChecked");
                    }
                }
            }

            private bool _BasicsEnabled;
            public bool BasicsEnabled
            {
                get
                {
                    return _BasicsEnabled;
                }
                set
                {
                    if (value != _BasicsEnabled)
                    {
                        _BasicsEnabled = value;
                        OnPropertyChanged("BasicsEnabled");
                    }
                }
            }

            private bool _ViewsChecked;
            public bool ViewsChecked
            {
                get
                {
                    // Also requires ViewsEnabled, so a stored true reads as false when the
                    // document has no views; the setter compares against the stored field, not
                    // against this result.
                    return _ViewsChecked && ViewsEnabled;
                }
                set
                {
                    if (value != _ViewsChecked)
                    {
                        _ViewsChecked = value;
                        OnPropertyChanged("ViewsChecked");
                    }
                }
            }

            private bool _SheetsChecked;
            public bool SheetsChecked
            {
                get
                {
                    // Gated by SheetsEnabled in the same way that ViewsChecked is gated by
                    // ViewsEnabled.
                    return _SheetsChecked && SheetsEnabled;
                }
                set
                {
                    if (value != _SheetsChecked)
                    {
                        _SheetsChecked = value;
                        OnPropertyChanged("SheetsChecked");
                    }
                }
            }

            private bool _SheetsSetsChecked;
            public bool SheetsSetsChecked
            {
                get
                {
                    // Sheet sets count only while sheets are enabled; Commit additionally requires
                    // SheetsChecked.
                    return _SheetsSetsChecked && SheetsEnabled;
                }
                set
                {
                    if (value != _SheetsSetsChecked)
                    {
                        _SheetsSetsChecked = value;
                        OnPropertyChanged("SheetsSetsChecked");
                    }
                }
            }

            private bool _DeleteEnabled;
            public bool DeleteEnabled
            {
                get
                {
                    return _DeleteEnabled;
                }
                set
                {
                    if (value != _DeleteEnabled)
                    {
                        _DeleteEnabled = value;
                        OnPropertyChanged("DeleteEnabled");
                    }
                }
            }

            private List<string> _AllSheetSets;
            public List<string> AllSheetSets
            {
                get
                {
                    return _AllSheetSets;
                }
                set
                {
                    if (value != _AllSheetSets)
                    {
                        _AllSheetSets = value;
                        OnPropertyChanged("AllSheetSets");
                    }
                }
            }

            private bool _ViewsEnabled;
            public bool ViewsEnabled
            {
                get
                {
                    return _ViewsEnabled;
                }
                set
                {
                    if (value != _ViewsEnabled)
                    {
                        _ViewsEnabled = value;
                        OnPropertyChanged("ViewsEnabled");
                    }
                }
            }

            private bool _SheetsEnabled;
            public bool SheetsEnabled
            {
                get
                {
                    return _SheetsEnabled;
                }
                set
                {
                    if (value != _SheetsEnabled)
                    {
                        _SheetsEnabled = value;
                        OnPropertyChanged("SheetsEnabled");
                    }
                }
            }

            /// <summary>
            /// No change is raised for this property; the page raises ReadyChanged whenever one of
            /// the three checks changes, so the host can query it again.
            /// </summary>
            public bool NextEnabled
            {
                get
                {
                    return ViewsChecked || SheetsChecked || BasicsChecked;
                }
            }
            /// <summary>
            /// Reads elements of the Revit document, so Activate calls it from the UI dispatcher
            /// block, and the delete handler calls it as well.
            /// </summary>
            internal void UpdateSheetSetList()
            {
                AllSheetSets = DocumentHelper.GetSheetSets(Options.Document).Select(x => x.Name).ToList();
            }

            /// <summary>
            /// Date of the last base-model upload from the service, or null when there was none or
            /// the query failed.
            /// </summary>
            DateTime? LastMainUpload;
            /// <summary>
            /// Runs on a thread-pool thread; odispatcher must be the page's Dispatcher.
            /// </summary>
            public void Activate(object odispatcher)
            {
                SheetsEnabled = Options.HasAnySheets;
                ViewsEnabled = Options.HasAnyViews;
                bool geometryChecked = false;
                RevitClient client = Options.GetService();
                // Any failure from the service is swallowed. That leaves LastMainUpload null and
                // the checks at their defaults, which makes the base model required below.
                try
                {
                    var exportSettings = client.GetDrawingExportSettings(Options.BuildingID, Options.BuildingModelID);

                    LastMainUpload = exportSettings.BuildingModel == null || exportSettings.BuildingModel.MainUpload == null ? (DateTime?)null : exportSettings.BuildingModel.MainUpload.UploadedDate;
                    // Preselects whichever kinds were uploaded most recently. Example: a main
                    // upload at 10:00, sheets at 11:00 and views at 09:00 give latestUpload 11:00,
                    // so sheets are checked and views are not. With no earlier sheets or views,
                    // the base model is preselected instead.
                    if (LastMainUpload.HasValue)
                    {
                        geometryChecked = (exportSettings.Sheets.Count == 0 && exportSettings.Views.Count == 0);
                        var latestUpload = LastMainUpload.Value;
                        var lastSheet = exportSettings.Sheets.Count == 0 ? (DateTime?)null : exportSettings.Sheets.Max(x => x.UploadedDate);
                        var lastView = exportSettings.Views.Count == 0 ? (DateTime?)null : exportSettings.Views.Max(x => x.UploadedDate);
                        if (lastSheet.HasValue && lastSheet.Value > latestUpload)
                            latestUpload = lastSheet.Value;
                        if (lastView.HasValue && lastView.Value > latestUpload)
                            latestUpload = lastView.Value;
                        // lastSheet.Value is read only after Count > 0 has guaranteed it is
                        // non-null, because && short-circuits.
                        SheetsChecked = exportSettings.Sheets.Count > 0 && lastSheet.Value >= latestUpload && Options.HasAnySheets;
                        ViewsChecked = exportSettings.Views.Count > 0 && lastView.Value >= latestUpload && Options.HasAnyViews;
                    }
                }
                catch { }
                ((Dispatcher)odispatcher).Invoke(new MethodInvoker(() =>
                {
                    // Everything in this block touches the Revit document or bound collections, so
                    // it runs synchronously on the UI thread.
                    UpdateSheetSetList();
                    var id = Options.Document.ProjectInformation.UniqueId;
                    // Updating the base model is optional only when the project information
                    // UniqueId equals OldFileID and a base upload exists; otherwise it is forced
                    // on.
                    BasicsEnabled = Options.OldFileID == id && LastMainUpload.HasValue;
                    // Uses the non-short-circuit | on bools. It turns BasicsChecked on when the
                    // base model is not optional or when only the base model was uploaded before,
                    // and never turns it off.
                    BasicsChecked |= !BasicsEnabled | geometryChecked;
                    // The two fixed entries hold indices 0 and 1, which Commit relies on.
                    var roomPhases = new List<string> { "<None>", "<All>" };
                    foreach (var ph in new FilteredElementCollector(Options.Document).WherePasses(new ElementClassFilter(typeof(Phase))).OfType<Phase>())
                        roomPhases.Add(ph.Name);
                    RoomPhases = roomPhases;
                    SelectedRoomPhaseIndex = 1;
                    var designOptions = new List<string>();
                    designOptions.Add("<None>");
                    foreach (var d in new FilteredElementCollector(Options.Document).WherePasses(new ElementClassFilter(typeof(DesignOption))).OfType<DesignOption>())
                        designOptions.Add(d.Name);
                    // A list holding only '<None>' means the document has no design options, so
                    // the list and its control stay hidden.
                    if (designOptions.Count > 1)
                    {
                        DesignOptions = designOptions;
                        DesignOptionsEnabled = System.Windows.Visibility.Visible;
                    }
                    // Raised by hand because BasicsText is computed from BasicsEnabled and
                    // LastMainUpload.
                    OnPropertyChanged("BasicsText");
                }));
            }
        }
        /// <summary>
        /// Stored on the view model, so Context must exist first; the constructor creates it.
        /// </summary>
        public PublishingOptions Options
        {
            get
            {
                return Context.Options;
            }
            set
            {
                Context.Options = value;
            }
        }

        /// <summary>
        /// Casts DataContext, so assigning any other object as DataContext breaks these accessors.
        /// </summary>
        public ViewModel Context
        {
            get
            {
                return (ViewModel)DataContext;
            }
            set
            {
                DataContext = value;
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
        /// The page is skipped when only surroundings are being published.
        /// </summary>
        public bool SkipPage
        {
            get
            {
                return Options.SurroundingsOnly;
            }
        }

        public event System.EventHandler ReadyChanged;

        public string Title
        {
            get
            {
                return "Agenda";
            }
        }

        public Agenda()
        {
            InitializeComponent();
            Context = new ViewModel();
            Context.PropertyChanged += Context_PropertyChanged;
        }

        /// <summary>
        /// Forwards only the three checkbox changes; sender is the view model, not this page.
        /// </summary>
        private void Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "BasicsChecked" || e.PropertyName == "SheetsChecked" || e.PropertyName == "ViewsChecked")
                if (ReadyChanged != null)
                    ReadyChanged(sender, e);
        }

        public void Activate()
        {
            // Passes the page's Dispatcher as the work-item state so the view model can get back
            // to the UI thread.
            ThreadPool.QueueUserWorkItem(Context.Activate, Dispatcher);
        }

        public event VoidEventHandler CommitComplete;
        /// <summary>
        /// Does nothing unless CommitComplete has a subscriber.
        /// </summary>
        public void Commit()
        {
            if (CommitComplete != null)
            {
                Options.ExportViews = Context.ViewsChecked;
                Options.Export3D = Context.BasicsChecked;
                Options.ExportSheets = Context.SheetsChecked;
                // Reset first, so sheet sets are sent only when both sheet checks are on.
                Options.SheetSets = null;
                // Index 0 turns rooms off, and index 1 exports rooms with RoomPhase null. With the
                // list '<None>', '<All>', 'A', 'B', index 3 picks 'B'.
                if (Context.SelectedRoomPhaseIndex != 0)
                {
                    Options.ExportRooms = true;
                    Options.RoomPhase = ((Context.RoomPhases != null) && (Context.RoomPhases.Count > 2) && (Context.SelectedRoomPhaseIndex > 1)) ? Context.RoomPhases[Context.SelectedRoomPhaseIndex] : null;
                    // Applies only when the design option list was shown and an entry above
                    // '<None>' is selected, and it is assigned only when rooms are exported.
                    Options.DesignOption = (Context.DesignOptionsEnabled == System.Windows.Visibility.Visible) && (Context.SelectedDesignOptionIndex > 0) ? Context.DesignOptions[Context.SelectedDesignOptionIndex] : null;
                }
                else
                {
                    Options.ExportRooms = false;
                }
                if (Context.SheetsChecked && Context.SheetsSetsChecked)
                {
                    Options.SheetSets = new List<string>();
                    // The names come from the list box selection, whose items are the sheet set
                    // names bound from AllSheetSets.
                    foreach (object ss in listBox.SelectedItems)
                    {
                        Options.SheetSets.Add(ss.ToString());
                    }
                }
                CommitComplete();
            }

        }

        /// <summary>
        /// ToArray finishes enumerating the sheet sets before any deletion starts. The handler then
        /// deletes each set whose name is selected and reloads the list.
        /// </summary>
        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            foreach (ViewSheetSet ss in DocumentHelper.GetSheetSets(Options.Document).ToArray())
            {
                if (listBox.SelectedItems.Contains(ss.Name))
                {
                    Options.Document.Delete(ss.Id);
                }
            }
            Context.UpdateSheetSetList();
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Enables the delete button while at least one sheet set is selected.
            Context.DeleteEnabled = (e.Source as System.Windows.Controls.ListBox).SelectedItems.Count > 0;
        }
    }
}
