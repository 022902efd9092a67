/*
 * Hosts the batch export wizard window, which owns the BatchPublishWindow page host and mirrors
 * its button states and title into an ExportWizard view model. The Next, Previous, Export, Cancel
 * and Logout buttons become calls on that host. Export hides the window with Publish set to true.
 * Cancel, Logout and every close set Publish to false, so Options.Publish records how the user
 * left the wizard.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// Interaction logic for BatchExportWizard.xaml
    /// </summary>
    public partial class BatchExportWizard : Window
    {
        public BatchExportWizard()
        {
            InitializeComponent();
            Title = Title + " (4.5.1)";

            Context = new ExportWizard.ViewModel();
            Context.CalbedexLogo = Common.GetEmbeddedImage(System.Reflection.Assembly.GetExecutingAssembly(), "CalbedexQA_32x32.png");
          
            // Events are wired only at run time. The direct ValuesChanged call fills the buttons
            // and title before any page reports a change.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                BatchPWindow.ValuesChanged += ValuesChanged;
                BatchPWindow.CommitComplete += CommitComplete;
                ValuesChanged(null, null);
            }
        }

        /// <summary>
        /// Called when new information to display to the user is available.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">Argument used for comparison.</param>
        private void ValuesChanged(object sender, EventArgs e)
        {
            // Invoke runs the copy on the window's UI thread and waits for it, so this also works
            // when a page raises the event from a thread-pool thread.
            Dispatcher.Invoke(() =>
            {
                Context.NextEnabled = BatchPWindow.NextEnabled;
                Context.PrevEnabled = BatchPWindow.PrevEnabled;
                Context.ExportEnabled = BatchPWindow.ExportEnabled;
                Context.CancelEnabled = BatchPWindow.CancelEnabled;
                Context.CancelName = "Cancel";
                Context.Title = BatchPWindow.Title;
            });
        }

        private void NextClick(object sender, RoutedEventArgs e)
        {
            // Next only commits the current page; the wizard moves on later in CommitComplete,
            // once the page raises its own commit event.
            BatchPWindow.Commit();
        }

        /// <summary>
        /// Colours each menu label: white on dark blue for the current page, dark gray for skipped
        /// pages and black otherwise. Menu items and Pages are matched by index.
        /// </summary>
        private void UpdateColors()
        {
            for (int i = 0; i < listbox.Items.Count; i++)
            {
                (listbox.Items[i] as System.Windows.Controls.Label).Foreground = new SolidColorBrush(Context.MenuSelectedIndex == i ? Colors.White : BatchPWindow.Pages[i].SkipPage ? Colors.DarkGray : Colors.Black);
                (listbox.Items[i] as System.Windows.Controls.Label).Background = new SolidColorBrush(Context.MenuSelectedIndex == i ? Color.FromRgb(8, 36, 107) : Colors.Transparent);
            }
        }

        private void CommitComplete(object sender, EventArgs e)
        {
            Context.MenuSelectedIndex = BatchPWindow.SelectedIndex;
        }

        private void PrevClick(object sender, RoutedEventArgs e)
        {
            BatchPWindow.PreviousPage();
            Context.MenuSelectedIndex = BatchPWindow.SelectedIndex;
        }

        private void LogoutClick(object sender, RoutedEventArgs e)
        {
            // Logs the user out and closes without publishing.
            NordeBex.ClientLib.UserLogin.Logout();
            Options.Publish = false;
            Close();
        }

        private void ExportClick(object sender, RoutedEventArgs e)
        {
            Options.Publish = true;
            // Hides rather than closes, so OnClosing does not run and Publish stays true.
            Hide();
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            Options.Publish = false;
            Close();
        }

        /// <summary>
        /// Every close, including the title-bar button, ends without publishing.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            Options.Publish = false;
            base.OnClosing(e);
        }
        public ExportWizard.ViewModel Context { get { return (ExportWizard.ViewModel)DataContext; } set { DataContext = value; } }
        internal void SetDocument(Autodesk.Revit.DB.Document document) { Options.Document = document; }
        internal void SetBindingConfiguration(string bimEndpoint, string boxEndpoint)
        {
            Options.CadEndpoint = bimEndpoint;
            Options.BoxEndpoint = boxEndpoint;
            BatchPWindow.SetBindingConfiguration(bimEndpoint);
        }

        /// <summary>
        /// Reads the page host's shared options, so SetDocument and SetBindingConfiguration write
        /// into the same object the pages fill in.
        /// </summary>
        public PublishingOptions Options { get { return BatchPWindow.Options; } }
    }
}
