/*
 * Wizard page for room properties whose ViewModel is its DataContext and the route to the shared
 * PublishingOptions. The page is skipped unless the options mark a Revit FM publish; it always
 * allows moving on, and Commit only signals completion.
 */
using Autodesk.Revit.DB;
using System;
using RevitPlugin.BuildingExplorer;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// Interaction logic for RoomProperties.xaml
    /// </summary>
    public partial class RoomProperties : UserControl, IPage
    {
        /// <summary>
        /// Stored on the ViewModel, so it works only while DataContext holds a ViewModel.
        /// </summary>
        public PublishingOptions Options
        {
            get { return Context.Options; }
            set { Context.Options = value; }
        }

        public ViewModel Context
        {
            get { return (ViewModel)DataContext; }
            set { DataContext = value; }
        }

        public RoomProperties()
        {
            InitializeComponent();
            // Set after InitializeComponent so the XAML bindings resolve against this ViewModel.
            Context = new ViewModel();
        }

        public bool NextEnabled
        {
            get { return Context.NextEnabled; }
        }

        private void Context_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        public string Title { get { return "Room Properties"; } }

        public bool SkipPage
        {
            // Reads Options, so the options must be assigned before the wizard asks whether to
            // skip.
            get { return !Options.IsRevitFM; }

        }

        public void Activate()
        {

        }

        public event Wizard.VoidEventHandler CommitComplete;
        public event EventHandler ReadyChanged;

        public void Commit()
        {
            // Completion is raised at once, since this page has nothing to save.
            CommitComplete?.Invoke();
        }

        public class ViewModel : INotifyPropertyChanged
        {
            public PublishingOptions Options;

            private void OnPropertyChanged(string propertyName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public bool NextEnabled
            {
                get
                {
                    return true; // always allow proceeding
                }
            }

            public void Activate(object odispatcher)
            {
            }
        }


    }
}
