/*
 * Hosts the batch wizard's pages, a file selection page followed by a confirmation page, and moves
 * between them. Every page shares one PublishingOptions object. When a page commits,
 * OnCommitComplete advances to the next page that does not report SkipPage, raises CommitComplete
 * and activates the new page. The nested view model holds the selected index and turns it into one
 * visibility flag per page. It raises DisplayUpdated, which this control forwards as ValuesChanged
 * so the host window can refresh its buttons and title.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// Interaction logic for BatchPublishWindow.xaml
    /// </summary>
    public partial class BatchPublishWindow : UserControl
    {
        /// <summary>
        /// The single options object handed to every page in the constructor.
        /// </summary>
        private PublishingOptions po = new PublishingOptions();
        private string bimEndpoint;
        public event EventHandler CommitComplete;

        internal IPage[] Pages;

        private static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register("SelectedIndex", typeof(int), typeof(BatchPublishWindow));


        public PublishingOptions Options { get { return po; } }

        public bool PrevEnabled { get { return SelectedIndex > 0; } }
        /// <summary>
        /// Next and Title defer to the current page; a negative index gives a disabled Next and the
        /// title Undefined.
        /// </summary>
        public bool NextEnabled { get { return SelectedIndex < 0 ? false : Pages[SelectedIndex].NextEnabled; } }
        public string Title { get { return SelectedIndex < 0 ? "Undefined" : Pages[SelectedIndex].Title; } }

        public BatchPublishWindow()
        {
            InitializeComponent();
            // Array order sets the page indices: 0 is file selection and 1 is confirmation,
            // matching the cases in UpdateDisplayVariables.
            Pages = new IPage[]
            {
                BatchBuildingSelection, ConfirmStart
            };
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                DataContext = new ViewModel();
                ValuesChanged?.Invoke(null,null);
                // A change of index raises DisplayUpdated, which reaches subscribers as
                // ValuesChanged through ReadyChanged.
                Context.DisplayUpdated += DisplayUpdated;

                foreach(var p in Pages)
                {
                    // All pages get the same options object, so what one page writes the next page
                    // can read; a committed page moves the wizard on.
                    p.Options = po;
                    // A page's CommitComplete moves the wizard forward, and its ReadyChanged
                    // refreshes the host's buttons.
                    p.CommitComplete += OnCommitComplete;
                    p.ReadyChanged += ReadyChanged;
                }
            }
        }

        private void DisplayUpdated(object sender, object e)
        {
            ReadyChanged(null, null);
        }

        /// <summary>
        /// Example: committing page 0 moves to 1, and if page 1 reported SkipPage the loop would go
        /// on to 2. The host's CommitComplete runs before Activate, so it reads the new index
        /// before the page loads.
        /// </summary>
        private void OnCommitComplete()
        {
            int next = SelectedIndex + 1;
            while (Pages[next].SkipPage)
                next++;
            SelectedIndex = next;

            if (CommitComplete != null)
                CommitComplete(null, null);

            if (SelectedIndex >= 0)
                Pages[SelectedIndex].Activate();
        }

        private void ReadyChanged(object sender, EventArgs e)
        {
            ValuesChanged?.Invoke(null, null);
        }

        public void Commit()
        {
            // The page decides whether to raise CommitComplete; the selection page, for example,
            // does not when no file is queued.
            if (SelectedIndex >= 0) Pages[SelectedIndex].Commit();
        }

        public void PrevClick()
        {
            // Steps back one page with no checks; PreviousPage is the variant that stops at 0 and
            // passes over skipped pages.
            SelectedIndex--;
        }

        public void SetBindingConfiguration(string bimEndpoint)
        {
            this.bimEndpoint = bimEndpoint;
        }

        public event EventHandler ValuesChanged;

        /// <summary>
        /// Kept on the view model, so setting it also updates the page visibility flags.
        /// </summary>
        public int SelectedIndex
        {
            get { return Context.SelectedIndex; }
            set { Context.SelectedIndex = value; }
        }

        public ViewModel Context { get { return (ViewModel)DataContext; } set { DataContext = value; } }


        /// <summary>
        /// Called when previous page must be activated
        /// </summary>
        public void PreviousPage()
        {
            // Example: from 1 it goes to 0, and from 0 it stays at 0. The loop never tests index
            // 0, so the first page is shown even if it reports SkipPage.
            int prev = Math.Max(0, SelectedIndex - 1);
            while (prev > 0 && Pages[prev].SkipPage)
                prev--;
            SelectedIndex = prev;
        }

        /// <summary>
        /// Defines whether the Export button should be available.
        /// </summary>
        public bool ExportEnabled
        {
            // Export is offered only while the confirmation page is current.
            get { return Pages[SelectedIndex] is ConfirmStart; }
        }

        public bool CancelEnabled
        {
            get { return true; }
        }

        public new class ViewModel : System.ComponentModel.INotifyPropertyChanged
        {
            private bool _nextReady;

            private bool _batchBuildingSelectionVisible;

            private bool _confirmStartVisible;

            public event EventHandler DisplayUpdated;

            private int _selectedIndex;
            public int SelectedIndex
            {
                get { return _selectedIndex; }
                set
                {
                    // An unchanged value is ignored. A change notifies bindings first, then
                    // recomputes the visibility flags.
                    if (_selectedIndex == value)
                        return;

                    _selectedIndex = value;
                    OnPropertyChanged("SelectedIndex");
                    UpdateDisplayVariables();
                }
            }

            private void OnPropertyChanged(string propertyName)
            {
                if (this.PropertyChanged != null)
                    PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;


            public ViewModel()
            {
                // Sets the flags for index 0 at construction, so the first page is visible before
                // any navigation; nothing has subscribed to DisplayUpdated yet at that point.
                UpdateDisplayVariables();
            }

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
            public bool BatchBuildingSelectionVisible
            {
                get { return _batchBuildingSelectionVisible; }
                set
                {
                    if (_batchBuildingSelectionVisible == value)
                        return;

                    _batchBuildingSelectionVisible = value;
                    OnPropertyChanged("BatchBuildingSelectionVisible");
                }
            }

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

            private void UpdateDisplayVariables()
            {
                // Both flags are cleared first, so at most one is true, and an index other than 0
                // or 1 hides both pages. DisplayUpdated fires even when no flag changed.
                BatchBuildingSelectionVisible = false;
                ConfirmStartVisible = false;

                switch (SelectedIndex)
                {
                    case 0:
                        BatchBuildingSelectionVisible = true;
                        break;
                    case 1:
                        ConfirmStartVisible = true;
                        break;
                }

                if(DisplayUpdated!=null)
                    DisplayUpdated(this, null);
            }
        }
    }
}
