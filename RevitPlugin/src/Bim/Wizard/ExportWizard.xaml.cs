/*
 * Hosts the publishing wizard window around PWindow, which holds the pages and the
 * PublishingOptions. Whenever PWindow reports changed values, the window copies PWindow's button
 * states and page title into its ViewModel. After each page commit or step back, it copies
 * PWindow's selected index into the menu and recolors the menu labels. Export hides the window
 * with Options.Publish set to true, while Cancel or any close sets it to false, so Publish records
 * whether the wizard ended by exporting. The internal setters push the document, the shared origin
 * and the service endpoints into the options.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Calbedex.Shared.Geometry3D;
using System.Windows.Media;
using System.ComponentModel;
using System;

namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// Publishing wizard
    /// This class handles the overlaying GUI stuff and puts together <see cref="PublishWindow"/>
    /// </summary>
    public partial class ExportWizard : Window
    {
        /// <summary>
        /// <see cref="PublishingOptions"/>
        /// </summary>
        public PublishingOptions Options { get { return PWindow.Options; } }

        /// <summary>
        /// Constructor
        /// </summary>
        public ExportWizard()
        {
            InitializeComponent();
            Title += " (4.5.1)";
            // Context reads DataContext, so it must be assigned before CalbedexLogo is set on it.
            Context = new ViewModel();
            Context.CalbedexLogo = Common.GetEmbeddedImage(System.Reflection.Assembly.GetExecutingAssembly(), "CalbedexQA_32x32.png");
            // Event wiring is skipped in the designer. The direct call to ValuesChanged copies
            // PWindow's starting button states before any page reports a change.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                PWindow.ValuesChanged += ValuesChanged;
                PWindow.CommitComplete += CommitComplete;
                ValuesChanged(null, null);

            }
            UpdateColors();
        }

        private void ValuesChanged(object sender, EventArgs e)
        {
            // Dispatcher.Invoke runs the update on the window's thread, so ValuesChanged may be
            // raised from a background thread.
            this.Dispatcher.Invoke(() =>
            {
                Context.NextEnabled = PWindow.NextEnabled;
                Context.PrevEnabled = PWindow.PrevEnabled;
                Context.ExportEnabled = PWindow.ExportEnabled;
                Context.CancelEnabled = PWindow.CancelEnabled;
                Context.CancelName = "Cancel";

                Context.Title = PWindow.Title;
            });
        }

        private void NextClick(object sender, RoutedEventArgs e)
        {
            // Next does not move pages itself. It commits the current page, and the menu highlight
            // follows when PWindow raises CommitComplete.
            PWindow.Commit();
        }

        private void UpdateColors()
        {
            // Listbox item i is colored by PWindow.Pages[i], so the menu must list the pages in
            // the same order. The selected entry is white on dark blue, skipped pages are dark
            // gray, and the rest are black on transparent.
            for (int i = 0; i < listbox.Items.Count; i++)
            {
                (listbox.Items[i] as Label).Foreground = new SolidColorBrush(Context.MenuSelectedIndex == i ? Colors.White : PWindow.Pages[i].SkipPage ? Colors.DarkGray : Colors.Black);
                (listbox.Items[i] as Label).Background = new SolidColorBrush(Context.MenuSelectedIndex == i ? System.Windows.Media.Color.FromRgb(8, 36, 107) : Colors.Transparent);
            }
        }

        private void CommitComplete(object sender, EventArgs e)
        {
            // After a commit, PWindow's selected index may have moved to another page, so the
            // highlight is synced and the labels repainted.
            Context.MenuSelectedIndex = PWindow.SelectedIndex;
            UpdateColors();
        }

        private void PrevClick(object sender, RoutedEventArgs e)
        {
            PWindow.PreviousPage();
            // Stepping back raises no commit event, so the highlight is updated here right away.
            Context.MenuSelectedIndex = PWindow.SelectedIndex;
            UpdateColors();
        }

        private void ExportClick(object sender, RoutedEventArgs e)
        {
            // Hide does not raise Closing, so Publish stays true on this path.
            Options.Publish = true;
            Hide();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Options.Publish = false;
            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Every close, whether from Cancel or the title bar, ends with Publish false. Only
            // Export, which hides the window instead of closing it, leaves Publish true.
            Options.Publish = false;
            base.OnClosing(e);
        }

        /// <summary>
        /// <see cref="ViewModel"/> context
        /// </summary>
        public ViewModel Context { get { return DataContext as ViewModel; } set { DataContext = value; } }

        /// <summary>
        /// Set currently open <see cref="Document"/>
        /// </summary>
        /// <param name="doc"></param>
        internal void SetDocument(Document doc)
        {
            Options.Document = doc;
        }

        /// <summary>
        /// Set known shared origin
        /// </summary>
        /// <param name="origin"></param>
        internal void SetSharedOrigin(Double3 origin)
        {
            Options.SharedOrigin = origin;
        }

        internal void SetBindingConfiguration(string bimEndpoint, string boxEndpoint)
        {
            // Both endpoints are stored on the options, but only the BIM endpoint is passed on to
            // PWindow.
            Options.CadEndpoint = bimEndpoint;
            Options.BoxEndpoint = boxEndpoint;
            PWindow.SetBindingConfiguration(bimEndpoint);
        }

        /// <summary>
        /// Viewmodel for wizard
        /// </summary>
        public class ViewModel : INotifyPropertyChanged
        {
            /// <summary>
            /// These are backing fields for the bound properties. Each setter below returns early
            /// when the value is unchanged, so PropertyChanged fires only on real changes.
            /// </summary>
            private string _cancelName = "Cancel";

            private bool _prevEnabled;
            private bool _nextEnabled;
            private bool _exportEnabled;

            private bool _cancelEnabled;
            private int _menuSelectedIndex;
            private System.Windows.Media.ImageSource _CalbedexLogo;
            private string _Title;

            void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// <see cref="Button"/> Prev IsEnabled
            /// </summary>
            public bool PrevEnabled
            {
                get { return _prevEnabled; }
                set
                {
                    if (_prevEnabled == value) return;
                    _prevEnabled = value;
                    OnPropertyChanged("PrevEnabled");
                }
            }

            /// <summary>
            /// <see cref="Button"/> Next IsEnabled
            /// </summary>
            public bool NextEnabled
            {
                get { return _nextEnabled; }
                set
                {
                    if (_nextEnabled == value) return;
                    _nextEnabled = value;
                    OnPropertyChanged("NextEnabled");
                }
            }

            /// <summary>
            /// <see cref="Image"/> Calbedex logo
            /// </summary>
            public ImageSource CalbedexLogo
            {
                get { return _CalbedexLogo; }
                set
                {
                    if (_CalbedexLogo == value) return;
                    _CalbedexLogo = value;
                    OnPropertyChanged("CalbedexLogo");
                }
            }

            /// <summary>
            /// <see cref="Button"/> Cancel label
            /// </summary>
            public string CancelName
            {
                get { return _cancelName; }
                set
                {
                    if (_cancelName == value) return;
                    _cancelName = value;
                    OnPropertyChanged("CancelName");
                }
            }

            /// <summary>
            /// <see cref="Button"/> Cancel IsEnabled
            /// </summary>
            public bool CancelEnabled
            {
                get { return _cancelEnabled; }
                set
                {
                    if (_cancelEnabled == value) return;
                    _cancelEnabled = value;
                    OnPropertyChanged("CancelEnabled");
                }
            }

            /// <summary>
            /// <see cref="Button"/> Publish IsEnabled
            /// </summary>
            public bool ExportEnabled
            {
                get { return _exportEnabled; }
                set
                {
                    if (_exportEnabled == value) return;
                    _exportEnabled = value;
                    OnPropertyChanged("ExportEnabled");
                }
            }

            /// <summary>
            /// This is the highlighted menu position; UpdateColors compares each listbox index
            /// against it.
            /// </summary>
            public int MenuSelectedIndex
            {
                get { return _menuSelectedIndex; }
                set
                {
                    if (_menuSelectedIndex == value) return;
                    _menuSelectedIndex = value;
                    OnPropertyChanged("MenuSelectedIndex");
                }
            }

            /// <summary>
            /// The page title shown by the window, copied from PWindow.Title each time
            /// ValuesChanged runs.
            /// </summary>
            public string Title
            {
                get { return _Title; }
                set
                {
                    if (_Title == value) return;
                    _Title = value;
                    OnPropertyChanged("Title");
                }
            }
        }
    }
}
