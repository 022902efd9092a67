/*
 * A ten-page publishing wizard that shows one page at a time. A nested view model holds the
 * current index and, for each page, a visibility flag it reports through PropertyChanged. The host
 * calls Commit, and the current page then does its work and raises CommitComplete.
 * OnCommitComplete moves past skipped pages, tells the host, and activates the new page. A page's
 * ReadyChanged and the view model's DisplayUpdated both reach the host as ValuesChanged, so it can
 * read NextEnabled, Title and ExportEnabled again. Every page shares one PublishingOptions
 * instance.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RevitPlugin.Bim.Wizard
{
    public partial class PublishWindow : UserControl
    {
        // Definition of event types
        public event EventHandler CommitComplete;
        /// <summary>
        /// Raised with a null sender and null arguments. It carries no data, so handlers must read
        /// the properties they need again.
        /// </summary>
        public event EventHandler ValuesChanged;

        /// <summary>
        /// A page's position in this array is its SelectedIndex. The array is filled before the
        /// designer-mode return, so it exists even in the designer.
        /// </summary>
        internal IPage[] Pages;

        // State
        private PublishingOptions po = new PublishingOptions();
        /// <summary>
        /// Only stored by SetBindingConfiguration.
        /// </summary>
        private string bimEndpoint;

        public PublishWindow()
        {
            InitializeComponent();
            // The order must match the indexes in ViewModel.UpdateDisplayVariables and the order
            // of the pages in the XAML. Index 0 is building selection, 9 is confirm start.
            Pages = new IPage[] { BuildingSelection, Agenda, GeometrySelection, ViewSelection, SheetSelection, SheetConfiguration, LevelMapping, RoomProperties, BoxUpload, ConfirmStart };

            // In the designer, DataContext stays null, so Context and SelectedIndex cannot be used
            // there.
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            // The ViewModel constructor has already shown page 0, so the wizard starts on
            // BuildingSelection with SelectedIndex 0.
            DataContext = new ViewModel();
            ValuesChanged?.Invoke(null, null);
            // The page switch raised from ViewModel.UpdateDisplayVariables is passed on as
            // ValuesChanged, so the host can read NextEnabled, Title and ExportEnabled again.
            Context.DisplayUpdated += DisplayUpdated;

            // Every page gets the same options instance, and moves the wizard on when committed.
            foreach (var page in Pages)
            {
                // Pages read the shared options when asked. RoomProperties.SkipPage, for example,
                // reads Options.IsRevitFM, so this assignment must come before any navigation.
                page.Options = po;
                // A page raises this once its Commit work is done. The wizard only advances from
                // that callback, not from Commit itself.
                page.CommitComplete += OnCommitComplete;
                // The page's readiness change is not checked here. It is forwarded as
                // ValuesChanged through ReadyChanged.
                page.ReadyChanged += ReadyChanged;
            }
        }

        /// <summary>
        /// Both arguments are ignored. This routes page switches into the same ValuesChanged path
        /// as page readiness changes.
        /// </summary>
        private void DisplayUpdated(object sender, object e)
        {
            ReadyChanged(null, null);
        }

        /// <summary>
        /// Only asks the current page to commit. Moving to the next page happens in
        /// OnCommitComplete.
        /// </summary>
        public void Commit()
        {
            // A negative index means no page is shown, so there is nothing to commit.
            if (SelectedIndex >= 0)
                Pages[SelectedIndex].Commit();
        }

        private static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register("SelectedIndex", typeof(int), typeof(PublishWindow), new PropertyMetadata());

        /// <summary>
        /// Holds the current page index and one visibility flag per page. Changing the index
        /// recomputes the flags.
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            public event EventHandler DisplayUpdated;
            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
            public event PropertyChangedEventHandler PropertyChanged;

            public ViewModel()
            {
                // Makes page 0 visible from the start. Nothing is subscribed to DisplayUpdated
                // yet, so this first update is not forwarded.
                UpdateDisplayVariables();
            }

            private bool _nextReady;
            public bool NextReady
            {
                get { return _nextReady; }
                set
                {
                    if (_nextReady == value)
                        return;
                    _nextReady = value;
                    OnPropertyChanged("NextReady");
                }
            }

            private bool _buildingSelectionVisible;
            public bool BuildingSelectionVisible
            {
                get { return _buildingSelectionVisible; }
                set
                {
                    if (_buildingSelectionVisible == value)
                        return;
                    _buildingSelectionVisible = value;
                    OnPropertyChanged("BuildingSelectionVisible");
                }
            }

            private bool _agendaVisible;
            public bool AgendaVisible
            {
                get { return _agendaVisible; }
                set
                {
                    if (_agendaVisible == value)
                        return;
                    _agendaVisible = value;
                    OnPropertyChanged("AgendaVisible");
                }
            }

            private bool _geometrySelectionVisible;
            public bool GeometrySelectionVisible
            {
                get { return _geometrySelectionVisible; }
                set
                {
                    if (_geometrySelectionVisible == value)
                        return;
                    _geometrySelectionVisible = value;
                    OnPropertyChanged("GeometrySelectionVisible");
                }
            }

            private bool _viewSelectionVisible;
            public bool ViewSelectionVisible
            {
                get { return _viewSelectionVisible; }
                set
                {
                    if (_viewSelectionVisible == value)
                        return;
                    _viewSelectionVisible = value;
                    OnPropertyChanged("ViewSelectionVisible");
                }
            }

            private bool _sheetSelectionVisible;
            public bool SheetSelectionVisible
            {
                get { return _sheetSelectionVisible; }
                set
                {
                    if (_sheetSelectionVisible == value)
                        return;
                    _sheetSelectionVisible = value;
                    OnPropertyChanged("SheetSelectionVisible");
                }
            }

            private bool _sheetConfigurationVisible;
            public bool SheetConfigurationVisible
            {
                get { return _sheetConfigurationVisible; }
                set
                {
                    if (_sheetConfigurationVisible == value)
                        return;
                    _sheetConfigurationVisible = value;
                    OnPropertyChanged("SheetConfigurationVisible");
                }
            }

            private bool _levelMappingVisible;
            public bool LevelMappingVisible
            {
                get { return _levelMappingVisible; }
                set
                {
                    if (_levelMappingVisible == value)
                        return;
                    _levelMappingVisible = value;
                    OnPropertyChanged("LevelMappingVisible");
                }
            }

            private bool _roomPropertiesVisible;
            public bool RoomPropertiesVisible
            {
                get { return _roomPropertiesVisible; }
                set
                {
                    if (_roomPropertiesVisible == value)
                        return;
                    _roomPropertiesVisible = value;
                    OnPropertyChanged("RoomPropertiesVisible");
                }
            }

            private bool _boxUploadVisible;
            public bool BoxUploadVisible
            {
                get { return _boxUploadVisible; }
                set
                {
                    if (_boxUploadVisible == value)
                        return;
                    _boxUploadVisible = value;
                    OnPropertyChanged("BoxUploadVisible");
                }
            }

            private bool _confirmStartVisible;
            public bool ConfirmStartVisible
            {
                get { return _confirmStartVisible; }
                set
                {
                    if (_confirmStartVisible == value)
                        return;
                    _confirmStartVisible = value;
                    OnPropertyChanged("ConfirmStartVisible");
                }
            }


            private int _selectedIndex;
            public int SelectedIndex
            {
                get { return _selectedIndex; }
                set
                {
                    if (_selectedIndex == value)
                        return;
                    // Equal values return early, so assigning the current index again raises no
                    // PropertyChanged and no DisplayUpdated.
                    _selectedIndex = value;
                    OnPropertyChanged("SelectedIndex");
                    // The flags are recomputed after the SelectedIndex notification, so listeners
                    // see the new index before the page flags change.
                    UpdateDisplayVariables();
                }
            }

            /// <summary>
            /// All flags are cleared before one is set, so at most one page is visible. An index
            /// outside 0 to 9 hides every page. DisplayUpdated is raised after the flags are set.
            /// </summary>
            private void UpdateDisplayVariables()
            {
                // The flag setters skip unchanged values, so only the flags that actually flip
                // raise PropertyChanged. Moving from 6 to 8 notifies only LevelMappingVisible (to
                // false) and BoxUploadVisible (to true).
                BuildingSelectionVisible = false;
                AgendaVisible = false;
                GeometrySelectionVisible = false;
                ViewSelectionVisible = false;
                SheetSelectionVisible = false;
                SheetConfigurationVisible = false;
                ConfirmStartVisible = false;
                LevelMappingVisible = false;
                RoomPropertiesVisible = false;
                BoxUploadVisible = false;

                // The int field starts at 0, so the first call from the constructor shows
                // BuildingSelection.
                switch (SelectedIndex)
                {
                    case 0: BuildingSelectionVisible = true; break;
                    case 1: AgendaVisible = true; break;
                    case 2: GeometrySelectionVisible = true; break;
                    case 3: ViewSelectionVisible = true; break;
                    case 4: SheetSelectionVisible = true; break;
                    case 5: SheetConfigurationVisible = true; break;
                    case 6: LevelMappingVisible = true; break;
                    case 7: RoomPropertiesVisible = true; break;
                    case 8: BoxUploadVisible = true; break;
                    case 9: ConfirmStartVisible = true; break;
                }

                // The view model is the sender and the event arguments are null. PublishWindow
                // forwards this as ValuesChanged.
                DisplayUpdated?.Invoke(this, null);
            }
        }

        /// <summary>
        /// In designer mode DataContext stays null, so Context is null. SelectedIndex and every
        /// property built on it then cannot be read.
        /// </summary>
        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        public int SelectedIndex
        {
            // The wizard's index lives on the view model, not on a dependency property of this
            // control.
            get { return Context.SelectedIndex; }
            set { Context.SelectedIndex = value; }
        }

        public void SetBindingConfiguration(string bimEndpoint)
        {
            this.bimEndpoint = bimEndpoint;
        }

        /// <summary>
        /// Steps back one page, then keeps going back past pages whose SkipPage is true, but never
        /// below 0. Page 0 is shown even if it reports SkipPage. From 8, with RoomProperties (7)
        /// skipped, this lands on 6.
        /// </summary>
        public void PreviousPage()
        {
            // From index 0 this stays at 0, so PreviousPage on the first page changes nothing.
            int idx = Math.Max(0, SelectedIndex - 1);
            // The idx > 0 test stops the walk at page 0 whatever that page reports.
            while (idx > 0 && Pages[idx].SkipPage)
                --idx;
            // If idx equals the current index, the setter returns early and no update is raised.
            SelectedIndex = idx;
        }

        /// <summary>
        /// Moves forward past pages whose SkipPage is true. From 6, outside Revit FM, this skips 7
        /// and lands on 8.
        /// </summary>
        private void OnCommitComplete()
        {
            // Advance to next page
            int idx = SelectedIndex + 1;
            // Each SkipPage is read at the moment of advancing. RoomProperties therefore decides
            // from Options.IsRevitFM as it stands after the current page's commit.
            while(Pages[idx].SkipPage)
                ++idx;
            // This setter runs UpdateDisplayVariables. That raises DisplayUpdated, and so
            // ValuesChanged, before CommitComplete below.
            SelectedIndex = idx;

            // Listeners are notified before the new page's Activate runs.
            CommitComplete?.Invoke(null, null);

            // The new page is activated only after the host has seen CommitComplete.
            if (SelectedIndex >= 0)
                Pages[SelectedIndex].Activate();
        }

        public bool PrevEnabled
        {
            // Only the index is checked. The pages before it are not asked about SkipPage, and
            // PreviousPage still stops at 0.
            get { return SelectedIndex > 0; }
        }

        public bool NextEnabled
        {
            get
            {
                if (SelectedIndex < 0)
                    return false;

                // Readiness belongs to each page. RoomProperties, for example, always reports
                // true.
                return Pages[SelectedIndex].NextEnabled;
            }
        }

        public string Title
        {
            get
            {
                // A negative index shows no page, so there is no page title to return.
                if (SelectedIndex < 0)
                    return "Undefined";
                return Pages[SelectedIndex].Title;
            }
        }

        /// <summary>
        /// This is the same instance handed to every page in the constructor, so the host can read
        /// what the pages stored.
        /// </summary>
        public PublishingOptions Options { get { return po; } }

        public void PrevClick()
        {
            // Unlike PreviousPage, this steps back exactly one index and does not skip pages. From
            // 8 it lands on 7 even when RoomProperties is skipped. From 0 it gives -1, which hides
            // every page, makes NextEnabled false and makes Title return "Undefined".
            SelectedIndex--;
        }

        private void ReadyChanged(object sender, EventArgs e)
        {
            // The incoming sender and arguments are dropped, and nulls are passed on.
            ValuesChanged?.Invoke(null, null);
        }

        public bool ExportEnabled
        {
            // True only on the ConfirmStart page.
            get { return Pages[SelectedIndex] is ConfirmStart; }
        }

        public bool CancelEnabled
        {
            // Cancel is allowed on every page, whatever the index.
            get { return true; }
        }
    }
}
