/*
 * Shows the outcome of an export as one icon-and-text row per step, then polls the building's
 * server-side processing state until a preview can be opened. SetStatus turns an ExportResult into
 * rows on the shared ViewModel and stores the result. A five-second DispatcherTimer started in the
 * constructor waits for that stored result and, only after a successful export, asks RevitClient
 * for the building status on each tick. That status supplies the progress text and the site rights
 * ID that Button_Click_1 puts into the browser URL. All UI state goes through the ViewModel set as
 * DataContext, whose setters raise change events only for new values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using RevitPlugin.BuildingExplorer;

namespace RevitPlugin.Forms
{
    public partial class FormResult : Window
    {
        /// <summary>
        /// Ticks on the UI thread every five seconds once started in the constructor, until the
        /// window closes, so Timer_Tick can write bound properties directly.
        /// </summary>
        private DispatcherTimer Timer = new DispatcherTimer();
        /// <summary>
        /// Credentials passed to a new RevitClient on each status request.
        /// </summary>
        private string Auth;
        private int buildingID;
        /// <summary>
        /// Zero until a status request succeeds, then overwritten by each later one; sent in the
        /// browser URL by Button_Click_1.
        /// </summary>
        private int siteRightsID;
        private EndPoints endPoints;
        /// <summary>
        /// Null until SetStatus runs; Timer_Tick does nothing while it is null.
        /// </summary>
        private ExportResult exportResult;
        /// <summary>
        /// Context must be assigned right after InitializeComponent, since the design-mode List
        /// setter and every later line here write through it.
        /// </summary>
        public FormResult(string auth, int buildingid, EndPoints endPoints)
        {
            InitializeComponent();
            Context = new ViewModel();
            Context.CalbedexLogo = Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "CalbedexQA_32x32.png");

            // Set some sample data for use in design mode
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                // Only the designer reaches this branch; at run time SetStatus fills the rows.
                var design = new List<IconLabelContent>();
                design.Add(new IconLabelContent()
                {
                    IconPath = Common.GetEmbeddedImage(System.Reflection.Assembly.GetExecutingAssembly(), "Icons.success.png"),
                    Status = "sample status"
                });
                design.Add(new IconLabelContent()
                {
                    IconPath = Common.GetEmbeddedImage(System.Reflection.Assembly.GetExecutingAssembly(), "Icons.success.png"),
                    Status = "sample status",
                    ShowDetail = true
                });
                design.Add(new IconLabelContent()
                {
                    IconPath = Common.GetEmbeddedImage(System.Reflection.Assembly.GetExecutingAssembly(), "Icons.fail.gif"),
                    Status = "sample status\n- Export exceeds account restriction by 250030 m²"
                });
                design.Add(new IconLabelContent()
                {
                    IconPath = Common.GetEmbeddedImage(System.Reflection.Assembly.GetExecutingAssembly(), "Icons.fail.gif"),
                    Status = "sample status\n- Export exceeds account model complexity by 5%"
                });
                design.Add(new IconLabelContent()
                {
                    IconPath = Common.GetEmbeddedImage(System.Reflection.Assembly.GetExecutingAssembly(), "Icons.fail.gif"),
                    Status = "sample status\n- Floor plan too sparse\n- Floor 1\n- Basement 002"
                });
                List = design;
            }

            this.endPoints = endPoints;
            this.Auth = auth;
            this.buildingID = buildingid;

            Context.Success = false;
            // Each tick after a successful export, and before PreviewReady is set, makes one
            // status request.
            Timer.Interval = new TimeSpan(0, 0, 5);
            Timer.Tick += Timer_Tick;
            Timer.Start();
            // Without this the timer would keep ticking, and polling, after the window has closed.
            Closed += (sender, e) => Timer.Stop();

            // The window starts in the busy state with no text; the first tick after SetStatus
            // resolves it.
            Context.PreviewReady = false;
            Context.Processing = true;
            Context.ProcessingText = "";
        }

        void Timer_Tick(object sender, EventArgs e)
        {
            if (exportResult != null)
            {
                // Re-evaluated on every tick; because the ViewModel setters ignore unchanged
                // values, repeated ticks raise no events here.
                Context.Success = exportResult.Status == ExportStatus.SUCCESS;
                Context.Processing = false;

                // Polling runs only for a successful export and stops once PreviewReady is true;
                // the timer keeps ticking, but later ticks only reassign Success and Processing.
                if (exportResult.Status == ExportStatus.SUCCESS && !Context.PreviewReady)
                {
                    // Processing was just set to false above, so while polling it flips back to
                    // true on every tick.
                    Context.Processing = true;

                    try
                    {
                        RevitClient revitClient = new RevitClient(this.Auth, BuildingExplorerExport.CADServiceEndpoint);
                        CADService.BuildingStatus status = revitClient.GetBuildingStatus(this.buildingID);
                        // Kept for the browser button even while the building is still being
                        // processed.
                        siteRightsID = status.SiteRightsID;
                        // States without a case clear the text.
                        switch (status.Status)
                        {
                            case CADService.BuildingStatusEnum.ProcessingModels:
                                Context.ProcessingText = "Processing drawings";
                                break;
                            case CADService.BuildingStatusEnum.ProcessingPreview:
                                Context.ProcessingText = "Processing preview";
                                break;
                            case CADService.BuildingStatusEnum.ProcessingFull:
                                Context.ProcessingText = "Processing full";
                                break;
                            case CADService.BuildingStatusEnum.Failed:
                                Context.ProcessingText = "Failed: " + status.StatusDetail;
                                break;
                            default:
                                Context.ProcessingText = "";
                                break;
                        }

                        // Any state other than the two in-progress ones ends polling, Failed
                        // included, and its text stays shown; for example ProcessingFull sets
                        // PreviewReady with the text "Processing full".
                        if (status.Status != CADService.BuildingStatusEnum.ProcessingModels &&
                            status.Status != CADService.BuildingStatusEnum.ProcessingPreview)
                        {
                            Context.Processing = false;
                            Context.PreviewReady = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed request ends polling and shows the error; the browser button
                        // stays disabled, as the preview and its site rights are not known.
                        Context.Processing = false;
                        Context.ProcessingText = "Failed: " + ex.Message;
                        Timer.Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Fixed at false; nothing in this class changes it.
        /// </summary>
        public bool NextEnabled
        {
            get { return false; }
        }

        /// <summary>
        /// Typed view over DataContext; reading it before a ViewModel is assigned gives null, since
        /// the cast of null is null.
        /// </summary>
        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        /// <summary>
        /// Write-only: copies the rows into a new ObservableCollection and replaces Statuses as a
        /// whole, so the bound list is swapped rather than edited.
        /// </summary>
        public List<IconLabelContent> List
        {
            set
            {
                Context.Statuses = new ObservableCollection<IconLabelContent>(value);
            }
        }

        /// <summary>
        /// Rows follow the order of exportResult.Steps, one per entry; Steps must not be null,
        /// since this loop and getIcon read it without a check. Storing the result is what lets
        /// Timer_Tick start its work.
        /// </summary>
        internal void SetStatus(ExportResult exportResult)
        {
            this.exportResult = exportResult;
            var list = new List<IconLabelContent>();
            foreach (ExportSteps currentStep in exportResult.Steps)
            {
                list.Add(getIconLabel(currentStep, exportResult));
            }
            List = list;
        }

        private IconLabelContent getIconLabel(ExportSteps currentStep, ExportResult exportResult)
        {
            return new IconLabelContent()
            {
                IconPath = getIcon(currentStep, exportResult),
                Status = getStatusText(currentStep, exportResult),
                ShowDetail = getShowDetail(currentStep, exportResult),
                Detail = getDetailText(currentStep, exportResult)
            };
        }

        /// <summary>
        /// On a failed export the last entry in Steps is treated as the failed step and shows
        /// exportResult.Message; otherwise only EXPORTROOMS with non-empty WarningsRooms yields
        /// text, with a header line prepended. The empty string means no detail, and getIcon and
        /// getShowDetail test for exactly that.
        /// </summary>
        private static string getDetailText(ExportSteps currentStep, ExportResult exportResult)
        {
            if (exportResult.Status != ExportStatus.SUCCESS &&
                exportResult.Steps != null && exportResult.Steps.LastOrDefault() == currentStep)
            {
                return exportResult.Message;
            }
            switch (currentStep)
            {
                case ExportSteps.PROPERTIES:
                    return "";
                case ExportSteps.EXPORTVIEWS:
                    return "";
                case ExportSteps.EXPORTROOMS:
                    if (exportResult.WarningsRooms != "")
                    {
                        return "Redundant or unenclosed rooms will not be exported\n" + exportResult.WarningsRooms;
                    }
                    return "";
                case ExportSteps.EXPORT3D:
                    return "";
                case ExportSteps.VALIDATION_COMPLEXITY:
                    return "";
                case ExportSteps.UPLOADING:
                    return "";
                case ExportSteps.PACKAGING:
                    return "";
                case ExportSteps.BOXUPLOADING:
                    return "";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Maps a step to its row label; a value with no case gets "Undefined Behaviour" plus the
        /// enum name instead of an exception.
        /// </summary>
        private string getStatusText(ExportSteps currentStep, ExportResult exportResult)
        {
            string message;
            switch (currentStep)
            {
                case ExportSteps.PROPERTIES:
                    message = "Element Properties";
                    break;
                case ExportSteps.EXPORTVIEWS:
                    message = "Views";
                    break;
                case ExportSteps.EXPORTSHEETS:
                    message = "Sheets";
                    break;
                case ExportSteps.EXPORTROOMS:
                    message = "Rooms";
                    break;
                case ExportSteps.EXPORT3D:
                    message = "3D";
                    break;
                case ExportSteps.VALIDATION_COMPLEXITY:
                    message = "3D Complexity Check";
                    break;
                case ExportSteps.UPLOADING:
                    message = "Upload To Cloud";
                    break;
                case ExportSteps.BOXUPLOADING:
                    message = "Uploading To Box";
                    break;
                case ExportSteps.PACKAGING:
                    message = "Packing Resources";
                    break;
                case ExportSteps.VALIDATING:
                    message = "Validating data";
                    break;
                case ExportSteps.COMPLETE:
                    message = "Finished";
                    break;
                default:
                    message = "Undefined Behaviour " + currentStep.ToString();
                    break;
            }
            return message;
        }

        /// <summary>
        /// Branches are tried in order: success when there is no detail and either the export
        /// succeeded or the step is in Steps but not last; fail for the last step; warning for any
        /// other step with detail; blank otherwise. For a failed run with Steps [PROPERTIES,
        /// EXPORTROOMS] and no room warnings, PROPERTIES gets success and EXPORTROOMS, being last,
        /// gets fail whether or not Message is empty. In a successful run, a non-last EXPORTROOMS
        /// with warnings gets warning. Blank is reached only for a step not in Steps on a failed
        /// export.
        /// </summary>
        private static ImageSource getIcon(ExportSteps currentStep, ExportResult exportResult)
        {
            bool messageToDisplay = getDetailText(currentStep, exportResult) != "";

            bool iconSuccess = (exportResult.Status == ExportStatus.SUCCESS ||
                    (exportResult.Steps.Contains(currentStep) &&
                        exportResult.Steps.LastOrDefault() != currentStep));

            if (!messageToDisplay && iconSuccess)
            {
                return Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.success.png" );
            }
            else if (exportResult.Steps != null && exportResult.Steps.LastOrDefault() == currentStep)
            {
                return Common.GetEmbeddedImage( Assembly.GetExecutingAssembly(), "Icons.fail.gif");
            }
            else if (messageToDisplay)
            {
                return Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.warning.png");
            }
            else
            {
                return Common.GetEmbeddedImage(Assembly.GetExecutingAssembly(), "Icons.blank.gif");
            }
        }

        /// <summary>
        /// Uses the same non-empty detail test as getIcon, so every row with a warning icon also
        /// shows its detail.
        /// </summary>
        private static bool getShowDetail(ExportSteps currentStep, ExportResult exportResult)
        {
            return getDetailText(currentStep, exportResult) != "";
        }

        /// <summary>
        /// Only a Hyperlink sender is handled; its Tag is read as the text to show, and a Tag that
        /// is not a string gives null text. The details window opens modally, centred by
        /// ModalWindowHelper, with the mail-to option visible.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            var hyperlink = sender as Hyperlink;
            if (null == hyperlink) return;
            var detail = hyperlink.Tag as string;
            var form = new FormDetails();
            form.Text = detail;
            form.MailToVisible = true;
            ModalWindowHelper.Instance.ShowDialogCentered(form);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Closing also stops the timer through the Closed handler set in the constructor.
            Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // siteRightsID is 0 until a status request has succeeded. Example: building 42 with
            // site rights 7 gives Redirection + "?building=42&siterights=7", which Process.Start
            // hands to the system to open.
            Process.Start(endPoints.Redirection + "?building=" + this.buildingID + "&siterights=" + this.siteRightsID);
        }
    }

    /// <summary>
    /// Shared state for the result window's bindings; each setter returns early on an equal value,
    /// so only real changes raise PropertyChanged.
    /// </summary>
    public class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private ImageSource _CalbedexLogo;

        public ImageSource CalbedexLogo
        {
            get { return _CalbedexLogo; }
            set
            {
                if (_CalbedexLogo == value)
                {
                    return;
                }
                _CalbedexLogo = value;
                OnPropertyChanged("CalbedexLogo");
            }
        }


        private bool _Success;

        public bool Success
        {
            get { return _Success; }
            set
            {
                if (_Success == value)
                {
                    return;
                }
                _Success = value;
                OnPropertyChanged("Success");
            }
        }

        private bool _Processing;

        public bool Processing
        {
            get { return _Processing; }
            set
            {
                if (_Processing == value)
                {
                    return;
                }
                _Processing = value;
                OnPropertyChanged("Processing");
            }
        }

        private bool _PreviewReady;

        public bool PreviewReady
        {
            get { return _PreviewReady; }
            set
            {
                if (_PreviewReady == value)
                {
                    return;
                }
                _PreviewReady = value;
                OnPropertyChanged("PreviewReady");
            }
        }

        private string _ProcessingText;

        public string ProcessingText
        {
            get { return _ProcessingText; }
            set
            {
                if (_ProcessingText == value)
                {
                    return;
                }
                _ProcessingText = value;
                OnPropertyChanged("ProcessingText");
            }
        }

        private ObservableCollection<IconLabelContent> _Statuses;

        public ObservableCollection<IconLabelContent> Statuses
        {
            get { return _Statuses; }
            set
            {
                // Compared by reference, so the new collection built by the window's List setter
                // always raises a change.
                if (_Statuses == value)
                {
                    return;
                }
                _Statuses = value;
                OnPropertyChanged("Statuses");
            }
        }
    }

    /// <summary>
    /// One row of the step list: icon, label, and optional detail text together with the flag that
    /// reveals it.
    /// </summary>
    public class IconLabelContent : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private ImageSource _IconPath;

        public ImageSource IconPath
        {
            get { return _IconPath; }
            set
            {
                if (_IconPath == value)
                {
                    return;
                }
                _IconPath = value;
                OnPropertyChanged("IconPath");
            }
        }
        
        private string _Status;

        public string Status
        {
            get { return _Status; }
            set
            {
                if (_Status == value)
                {
                    return;
                }
                _Status = value;
                OnPropertyChanged("Status");
            }
        }

        private bool _ShowDetail;

        public bool ShowDetail
        {
            get { return _ShowDetail; }
            set
            {
                if (_ShowDetail == value)
                {
                    return;
                }
                _ShowDetail = value;
                OnPropertyChanged("ShowDetail");
            }
        }

        private string _Detail;

        public string Detail
        {
            get { return _Detail; }
            set
            {
                if (_Detail == value)
                {
                    return;
                }
                _Detail = value;
                OnPropertyChanged("Detail");
            }
        }

    }
}
