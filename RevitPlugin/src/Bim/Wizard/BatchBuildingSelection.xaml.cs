/*
 * Runs the first page of the batch export wizard, where the user picks a site, then a building,
 * then queues Revit files for export. Picking a site clears and disables the building and model
 * lists and reloads buildings on a thread-pool thread. Picking a building clears the models,
 * reloads them in the background and relinks queued files to models by file name. Files come from
 * a multi-select file dialog and are queued once per full path. Commit copies the chosen site and
 * building into the shared options and adds one child options entry per queued file before raising
 * CommitComplete.
 */
using RevitPlugin.Annotations;
using RevitPlugin.CADService;
using RevitPlugin.Components;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace RevitPlugin.Bim.Wizard
{
    /// <summary>
    /// Interaction logic for BatchBuildingSelection.xaml
    /// </summary>
    public partial class BatchBuildingSelection : UserControl, IPage
    {
        /// <summary>
        /// Built anew by InitializeOpenFileDialog on every Open click, so it is null until the
        /// first click.
        /// </summary>
        private System.Windows.Forms.OpenFileDialog openFileDialog;

        /// <summary>
        /// Forwards to the view model's options; the page host assigns the one options object it
        /// shares with every page through this setter.
        /// </summary>
        public PublishingOptions Options { get { return Context.Options; } set { Context.Options = value; } }
        public string Title { get { return "File Selection"; } }
        public bool NextEnabled { get { return Context.NextEnabled; } }
        public bool SkipPage { get { return false; } }

        /// <summary>
        /// Constructor
        /// </summary>
        public BatchBuildingSelection()
        {
            InitializeComponent();

            // The view model and its event wiring exist only at run time, so in the designer
            // DataContext stays unset and Context returns null.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                DataContext = new ViewModel();
                Context.ReadyChanged += ContextReadyChanged;
            }
        }

        internal ViewModel Context { get { return (ViewModel)DataContext; } set { DataContext = value; } }

        /// <summary>
        /// Relays the view model's ReadyChanged as the page's own event, passing the original
        /// sender, so the page host can recompute Next, Previous and the title.
        /// </summary>
        private void ContextReadyChanged(object sender, EventArgs e)
        {
            if (ReadyChanged != null) { ReadyChanged(sender, e); }
        }

        public event VoidEventHandler CommitComplete;
        public event EventHandler ReadyChanged;

        /// <summary>
        /// UpdateRestrictionsInfo comes from the base view model and runs on a thread-pool thread,
        /// so the UI stays responsive while it works.
        /// </summary>
        private void OnChecked(object sender, RoutedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(Context.UpdateRestrictionsInfo);
        }

        /// <summary>
        /// Order matters: the dependent building and model lists are emptied and disabled, and Next
        /// is turned off, before the background reload starts, so nothing from the previous site
        /// can be picked while buildings load.
        /// </summary>
        private void SiteChanged(object sender, SelectionChangedEventArgs e)
        {
            Context.Buildings = new List<object>();
            Context.BuildingsEnabled = false;
            Context.BuildingModels = new List<object>();
            Context.BuildingModelsEnabled = false;
            Context.NextEnabled = false;
            ThreadPool.QueueUserWorkItem(Context.UpdateBuildings);
        }

        private void BuildingChanged(object sender, SelectionChangedEventArgs e)
        {
            Context.BuildingModels = new List<object>();
            Context.BuildingModelsEnabled = false;
            // Next depends only on whether files are queued, not on the models; for example, two
            // queued files keep Next enabled while the new building's models load.
            Context.NextEnabled = Context.ExportList.Count > 0;
            // The building's models are loaded off the UI thread, so added files find their model.
            ThreadPool.QueueUserWorkItem(Context.UpdateInternalBuildingModels);
            // When models are present, the open document is queued and linked to the first model
            // whose ExternalID equals the document's project UniqueId, or to no model when none
            // matches.
            if (Context.BuildingModels.Count > 0)
            {
                var firstConnectedModel = Context.BuildingModels.OfType<BuildingSelection.ViewModel.ModelListItem>()
                    .Where(m => m.Model?.ExternalID == Options?.Document.ProjectInformation.UniqueId).Select(m => m.Model).FirstOrDefault();
                Context.AddListItem(Options.Document.PathName, firstConnectedModel);
            }

        }

        /// <summary>
        /// Only a change that selected something refreshes restrictions; a change that only removed
        /// items queues no work.
        /// </summary>
        private void ModelChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
                ThreadPool.QueueUserWorkItem(Context.UpdateRestrictionsInfo);
        }

        /// <summary>
        /// Opens the service's web page in the default browser through the shell.
        /// </summary>
        private void OpenBrowserClick(object sender, RoutedEventArgs e)
        {
            Process.Start("http://field.example/service/redirection.aspx");
        }


        /// <summary>
        /// public class ViewModel
        /// </summary>
        public new class ViewModel : BuildingSelection.ViewModel
        {
            /// <summary>
            /// The collection of export items.
            /// </summary>
            private ObservableItemCollection<ListElement> _ExportList = new ObservableItemCollection<ListElement>(new List<ListElement>());
            /// <summary>
            /// Replacing the whole collection, as Activate does, raises a change notification so
            /// bindings switch to the new instance; assigning the same instance again does nothing.
            /// </summary>
            public ObservableItemCollection<ListElement> ExportList
            {
                get { return _ExportList; }
                set
                {
                    if (_ExportList == value)
                        return;

                    _ExportList = value;
                    OnPropertyChanged("ExportList");
                }
            }


            /// <summary>
            /// Next is recomputed on every call, even when the path was already queued. The display
            /// name is the file name without folder or extension; for example, C:\p\Tower.rvt is
            /// shown as Tower.
            /// </summary>
            internal void AddListItem(string file, ViewBuildingModel model)
            {
                // Only add files that hasn't been added previously
                if (ExportList.All(e => e.FileName != file))
                {
                    ExportList.Add(new ListElement()
                    {
                        FileName = file,
                        ModelName = System.IO.Path.GetFileNameWithoutExtension(file),
                        Model = model
                    });
                }
                NextEnabled = ExportList.Count > 0;
            }
            /// <summary>
            /// Queues the files, each linked to the building's model uploaded from a file of the same
            /// name, or to none (a new model).
            /// </summary>
            internal void UpdateInternalModels(string[] files)
            {

                //check if list empty
                if (files.Length < 1) return;

                // Each file is matched to a model by its name without folder, so C:\a\Tower.rvt
                // and D:\b\Tower.rvt both link to the model uploaded from Tower.rvt, yet both are
                // queued because AddListItem compares full paths.
                foreach (string file in files)
                {
                    var rvtFileName = System.IO.Path.GetFileName(file);

                    //Models in the combo box
                    var item = ModelOf(rvtFileName);

                    // The currently open document is never queued from the dialog; it is queued
                    // only by BuildingChanged.
                    if (Options?.Document.PathName != file)
                    {
                        AddListItem(file, item);
                    }
                }
                NextEnabled = ExportList.Count > 0;
            }

            /// <summary>
            /// The exact, case-sensitive file name is compared with the models loaded for the
            /// selected building. Returns null when no model matches, when BuildingModels holds no
            /// ModelListItem entries, or when a matching item has no model.
            /// </summary>
            private ViewBuildingModel ModelOf(string rvtFileName)
            {
                return BuildingModels.OfType<ModelListItem>().FirstOrDefault(m => m.Model?.FileName == rvtFileName)?.Model;
            }

            /// <summary>
            /// Loads the selected building's models (a failed call leaves the list empty) and links
            /// the files already queued to them.
            /// </summary>
            internal void UpdateInternalBuildingModels(object state)
            {
                // SelectedBuilding is read once. A null or non-ViewBuilding value leaves the
                // current model list in place and only relinks the queued files.
                var building = SelectedBuilding as ViewBuilding;
                try
                {
                    if (building != null)
                        BuildingModels = Options.GetService().GetBuildingModels(building.BuildingID).Select(m => (object)new ModelListItem { Model = m, FileName = m.FileName, ModelName = m.Name }).ToList();
                    // Relinking after the load gives files queued before the models arrived their
                    // model, and a file whose name no longer matches any model gets a null Model.
                    foreach (var element in ExportList)
                        element.Model = ModelOf(System.IO.Path.GetFileName(element.FileName));
                }
                catch (Exception) { }
            }

            /// <summary>
            /// Row of the export list. The new event hides the base type's PropertyChanged, so a
            /// handler attached through a ModelListItem reference is separate from this one.
            /// </summary>
            public class ListElement : ModelListItem, INotifyPropertyChanged
            {
                public new event PropertyChangedEventHandler PropertyChanged;
                [NotifyPropertyChangedInvocator]
                protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }
            }
        }

        /// <summary>
        /// A fresh dialog on each click means no earlier selection carries over; cancelling leaves
        /// the export list untouched.
        /// </summary>
        private void OpenDialog_Click(object sender, RoutedEventArgs e)
        {
            InitializeOpenFileDialog();

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Context.UpdateInternalModels(openFileDialog.FileNames);
            }
        }

        private void InitializeOpenFileDialog()
        {
            try
            {
                openFileDialog = new System.Windows.Forms.OpenFileDialog();
                // Only .rvt files are offered, and Multiselect lets several be queued in one pass.
                openFileDialog.Filter = "Revit project files(*.rvt)| *.rvt";
                openFileDialog.Multiselect = true;
                openFileDialog.Title = "Select revit files";
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Called when the page becomes current. It drops any previously queued files, disables the
        /// site list and loads sites in the background, passing the Dispatcher as the work item's
        /// state.
        /// </summary>
        public void Activate()
        {
            Context.ExportList = new ObservableItemCollection<ViewModel.ListElement>(new List<ViewModel.ListElement>());
            Context.SitesEnabled = false;
            ThreadPool.QueueUserWorkItem(Context.UpdateSites, Dispatcher);
        }

        public void Commit()
        {
            // Does nothing when no host has subscribed to CommitComplete. Otherwise a site and a
            // building must be selected, because the casts below read their IDs.
            if (CommitComplete != null)
            {
                int siteID = ((ViewSite)Context.SelectedSite).ID;
                string proxyUrl = ((ViewSite)Context.SelectedSite).ProxyUrl;
                int adminSiteRightsID = ((ViewSite)Context.SelectedSite).AdminSiteRightsID;
                int buildingID = ((ViewBuilding)Context.SelectedBuilding).BuildingID;
                int buildingBaseID = ((ViewBuilding)Context.SelectedBuilding).BaseID;

                // The shared options are reset first, so committing again after going back does
                // not append to an earlier run's list.
                Options.ExportModels.Clear();
                Options.ModelCount = 0;
                Options.SiteID = siteID;
                Options.SiteProxyUrl = proxyUrl;
                Options.AdminSiteRightsID = adminSiteRightsID;
                Options.BuildingID = buildingID;
                Options.BuildingBaseID = buildingBaseID;
                foreach (var listItem in Context.ExportList)
                {
                    // ModelCount ends equal to the number of queued files.
                    Options.ModelCount++;
                    // Example: a file linked to model ID 12 keeps 12, that model's ExternalID and
                    // its name; an unlinked file gets ID 0, a freshly generated GUID and the name
                    // taken from its file.
                    Options.ExportModels.Add(new PublishingOptions
                    {
                        LocalPath = listItem.FileName,
                        SiteProxyUrl = proxyUrl,
                        SiteID = siteID,
                        AdminSiteRightsID = adminSiteRightsID,
                        BuildingID = buildingID,
                        BuildingBaseID = buildingBaseID,
                        // The file's building model, or a new model when it has none.
                        BuildingModelID = listItem.Model?.ID ?? 0,
                        ExternalID = listItem.Model?.ExternalID ?? Guid.NewGuid().ToString(),
                        ModelName = listItem.Model?.Name ?? listItem.ModelName
                    });
                }
                // With an empty list the user is told and CommitComplete is not raised, so the
                // wizard stays on this page; the site and building IDs have already been written
                // to the options.
                if (Options.ModelCount == 0)
                {
                    MessageBox.Show("No files were selected\nPlease select at least one file and try again", "No files", MessageBoxButton.OK);
                    return;
                }
                CommitComplete();
            }
        }
    }
}
