/*
 * Shows the outcome of a batch of exports and, on a timer, keeps asking the server whether each
 * successful export has finished processing. The constructor turns every ExportResult into a
 * ModelItem row in BatchViewModel.ExportModels, all starting as processing, and starts a
 * five-second DispatcherTimer. Each tick looks at one row chosen by BatchViewModel.ModelIndex and
 * records whether its export succeeded. For a successful row whose preview is not yet ready, the
 * tick also asks the CAD service for the building's status and turns it into the row's processing
 * text. The auth token and building ID given to the constructor are kept in fields for those
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using RevitPlugin.Annotations;
using RevitPlugin.BuildingExplorer;
using RevitPlugin.CADService;

namespace RevitPlugin.Forms
{
    /// <summary>
    /// Interaction logic for BatchFormResult.xaml
    /// </summary>
    public partial class BatchFormResult : Window
    {
        /// <summary>
        /// Ticks arrive on the window's dispatcher thread, so Timer_Tick can change the bound rows
        /// directly; the status request made inside a tick also runs on that thread.
        /// </summary>
        private readonly DispatcherTimer Timer = new DispatcherTimer();
        private string Auth;
        private int buildingID;
        private int siteRightsID;
        private EndPoints endPoints;
        private List<ExportResult> exportResults;

        public BatchFormResult(List<ExportResult> results, string auth, int buildingid, EndPoints endPoints)
        {
            // Kept only for the guard in Timer_Tick; the rows themselves are built from the
            // results parameter below.
            exportResults = results;
            // The view model becomes the DataContext, and its logo is set, before
            // InitializeComponent builds the XAML.
            Context = new BatchViewModel();
            Context.CalbedexLogo = Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "CalbedexQA_32x32.png");
            InitializeComponent();
            // ExportModels raises no change notification, so the grid is given the collection
            // directly as its ItemsSource; rows added afterwards still appear because it is an
            // ObservableCollection.
            Context.ExportModels = new ObservableCollection<BatchViewModel.ModelItem>();
            Datagrid.ItemsSource = Context.ExportModels;

            // Only in the designer are Statuses filled with sample entries, through the List
            // setter; at run time the constructor leaves Statuses unset.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                var list = new List<IconLabelContent>
                {
                    new IconLabelContent
                    {
                        IconPath = Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.success.png"),
                        Status = "sample status"
                    },
                    new IconLabelContent
                    {
                        IconPath = Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.success.png"),
                        Status = "sample status",
                        ShowDetail = true
                    },
                    new IconLabelContent
                    {
                        IconPath = Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.fail.gif"),
                        Status = "sample status\n- Export exceeds account restriction by 250030 m²"
                    },
                    new IconLabelContent
                    {
                        IconPath = Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.fail.gif"),
                        Status = "sample status\n- Export exceeds account model complexity by 5%"
                    },
                    new IconLabelContent
                    {
                        IconPath = Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.fail.gif"),
                        Status = "sample status\n- Floor plan too sparse\n- Floor 1\n- Basement 002"
                    }
                };
                List = list;
            }

            // Every export starts as a processing row that has not succeeded and has no preview;
            // Timer_Tick fills in the real state, one row per tick.
            foreach (var item in results)
            {
                Context.ExportModels.Add(new BatchViewModel.ModelItem
                {
                    Success = false,
                    PreviewReady = false,
                    Processing = true,
                    ProcessingText = "",
                    Result = item
                });
            }

            this.endPoints = endPoints;
            Auth = auth;
            this.buildingID = buildingid;

            // The first check runs five seconds after the window opens, not immediately; checks
            // end when the window closes.
            Timer.Interval = new TimeSpan(0, 0, 5);
            Timer.Tick += Timer_Tick;
            Timer.Start();
            Closed += (sender, e) => Timer.Stop();
        }

        /// <summary>
        /// Reads and writes the window's DataContext; the getter casts, so it throws
        /// InvalidCastException if DataContext holds any other type.
        /// </summary>
        public BatchViewModel Context
        {
            get => (BatchViewModel) DataContext;
            set => DataContext = value;
        }

        /// <summary>
        /// Write-only: each assignment replaces Statuses with a new ObservableCollection holding
        /// the list's items, which raises PropertyChanged for Statuses.
        /// </summary>
        public List<IconLabelContent> List
        {
            set => Context.Statuses = new ObservableCollection<IconLabelContent>(value);
        }

        /// <summary>
        /// Each tick checks the row at ModelIndex, then moves ModelIndex to the next row, so the
        /// rows are checked in turn. The guard relies on exportResults having the same count as
        /// ExportModels.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (exportResults != null && exportResults.Count > 0)
            {
                // With three rows and ModelIndex 2, this tick checks row 2 and sets ModelIndex to
                // (2 + 1) % 3 = 0, so the next tick starts again at the first row.
                var index = Context.ModelIndex;
                var model = Context.ExportModels[index];
                Context.ModelIndex = (index + 1) % Context.ExportModels.Count;
                // A row whose export did not succeed is settled on every visit: Success false,
                // Processing false, and no server request is made for it.
                Context.ExportModels[index].Success = model.Result.Status == ExportStatus.SUCCESS;
                model.Processing = false;

                // PreviewReady stops further requests for a row once its status has settled, so
                // each successful row is polled only until then.
                if (model.Result.Status == ExportStatus.SUCCESS && !model.PreviewReady)
                {
                    model.Processing = true;
                    try
                    {
                        // A new client is created on each tick, and the request uses the building
                        // ID from the constructor, so every row of the batch asks about the same
                        // building.
                        var revitClient = new RevitClient(Auth, BuildingExplorerExport.CADServiceEndpoint);
                        var status = revitClient.GetBuildingStatus(buildingID);
                        siteRightsID = status.SiteRightsID;

                        switch (status.Status)
                        {
                            case BuildingStatusEnum.ProcessingModels:
                                model.ProcessingText = "Processing drawings";
                                break;
                            case BuildingStatusEnum.ProcessingPreview:
                                model.ProcessingText = "Processing preview";
                                break;
                            case BuildingStatusEnum.ProcessingFull:
                                model.ProcessingText = "Processing full";
                                break;
                            case BuildingStatusEnum.Failed:
                                model.ProcessingText = "Unknown: " + status.StatusDetail;
                                break;
                            default:
                                model.ProcessingText = "";
                                break;
                        }

                        // Any status other than these two, including Failed and ProcessingFull,
                        // ends polling for this row; for example ProcessingFull leaves the text
                        // "Processing full" but clears Processing and sets PreviewReady.
                        if (status.Status != BuildingStatusEnum.ProcessingModels &&
                            status.Status != BuildingStatusEnum.ProcessingPreview)
                        {
                            model.Processing = false;
                            model.PreviewReady = true;
                        }
                    }
                    catch (Exception)
                    {
                        // A failed request is not retried: the row is marked ready so later ticks
                        // skip it.
                        model.PreviewReady = true;
                    }
                }
            }
        }
    }

    /// <summary>
    /// View model bound by the window; each settable property raises PropertyChanged only when the
    /// new value differs, by reference for the logo and statuses and by value for ModelIndex.
    /// </summary>
    public class BatchViewModel : INotifyPropertyChanged
    {
        private ImageSource _CalbedexLogo;
        private ObservableCollection<IconLabelContent> _Statuses;
        private int _modelIndex;

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // CallerMemberName fills propertyName with the calling setter's property name, so the
            // setters call this with no argument.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ImageSource CalbedexLogo
        {
            get => _CalbedexLogo;
            set
            {
                if (ReferenceEquals(_CalbedexLogo, value)) return;
                _CalbedexLogo = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Plain auto-property with no change notification; the window assigns it once and binds
        /// the grid to that collection directly.
        /// </summary>
        public ObservableCollection<ModelItem> ExportModels { get; set; }

        public ObservableCollection<IconLabelContent> Statuses
        {
            get => _Statuses;
            set
            {
                if (ReferenceEquals(_Statuses, value)) return;
                _Statuses = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This selects which row Timer_Tick checks next. The default is 0, the first export.
        /// </summary>
        public int ModelIndex
        {
            get => _modelIndex;
            set
            {
                if (_modelIndex == value) return;
                _modelIndex = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// One grid row: the Success, PreviewReady, Processing and ProcessingText members it uses
        /// come from its base type, and Result is the export the row shows.
        /// </summary>
        public class ModelItem : ViewModel
        {
            public ExportResult Result;
        }
    }
}
