/*
 * Lets the user pick a server site, a building and a building model before the open Revit document
 * is published. Activate clears the site list and queues ViewModel.UpdateSites on the thread pool.
 * Site and building selection handlers then clear the lists below them and queue UpdateBuildings
 * or UpdateBuildingModels, and picking a model queues UpdateRestrictionsInfo. Each loader builds a
 * fresh list, adds ServerMessage placeholders where needed, preselects the entry the server's
 * export settings remember and enables its combo. Commit checks that the chosen model belongs to
 * this document, copies the choice into the shared PublishingOptions and raises CommitComplete.
 */
using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Autodesk.Revit.UI;

using RevitPlugin.BuildingExplorer;
using RevitPlugin.CADService;
using RevitPlugin.Forms;

using Autodesk.Revit.ApplicationServices;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace RevitPlugin.Bim.Wizard {
  public partial class BuildingSelection : UserControl, IPage {
    
    /// <summary>
    /// Options lives on the view model, so the page and the loaders share one PublishingOptions. It
    /// must be set before Activate, because UpdateSites reads Options.Document and calls
    /// Options.GetService.
    /// </summary>
    public PublishingOptions Options {
      get { return this.Context.Options; }
      set { this.Context.Options = value; }
    }

    public string Title { get { return "Building Selection"; } }
    public bool SkipPage { get { return false; } }
    public BuildingSelection() {
      InitializeComponent();

      // In the designer no view model is created, so Context stays null there and the ReadyChanged
      // subscription is skipped.
      if (!System.ComponentModel.DesignerProperties.GetIsInDesignMode(this)) {
        this.DataContext = new ViewModel();
        this.Context.ReadyChanged += ContextReadyChanged;
      }
    }

    public event VoidEventHandler CommitComplete;
    public event EventHandler ReadyChanged;
    public bool NextEnabled { get { return this.Context.NextEnabled; } }

    /// <summary>
    /// Relays the view model's ReadyChanged so the wizard host can re-read NextEnabled. The view
    /// model posts this event through its AsyncOperation, so it arrives on the UI thread.
    /// </summary>
    void ContextReadyChanged(object sender, EventArgs e) {
      ReadyChanged?.Invoke(sender, e);
    }


    /// <summary>
    /// Empties and disables the site combo before the background load. The Dispatcher is passed as
    /// work-item state so UpdateSites can read the document on the UI thread.
    /// </summary>
    public void Activate() {
      Context.Sites = new List<object>();
      Context.SitesEnabled = false;
      System.Threading.ThreadPool.QueueUserWorkItem(Context.UpdateSites, Dispatcher);
    }

    /// <summary>
    /// Nothing happens unless someone listens to CommitComplete. The casts expect real site,
    /// building and model entries rather than ServerMessage placeholders; NextEnabled only becomes
    /// true when SelectedModelItem is a ModelListItem.
    /// </summary>
    public void Commit() {
      if (CommitComplete != null) {
        var siteID = ((ViewSite)Context.SelectedSite).ID;
        var siteProxyUrl = ((ViewSite)Context.SelectedSite).ProxyUrl;
        var adminSiteRightsID = ((ViewSite)Context.SelectedSite).AdminSiteRightsID;
        var buildingID = ((ViewBuilding)Context.SelectedBuilding).BuildingID;
        var baseID = ((ViewBuilding)Context.SelectedBuilding).BaseID;
        var item = (ViewModel.ModelListItem)Context.SelectedModelItem;
        // The "<new file>" item has no Model, which gives modelID 0 and xid null, so the file-ID
        // check below is skipped.
        var modelID = item.Model != null ? item.Model.ID : 0;
        var xid = item.Model != null && item.Model.MainUpload != null ? item.Model.MainUpload.ExternalID : null;

        // A model whose main upload carries an external file ID may only be overwritten from the
        // document whose ProjectInformation UniqueId, stored in Context.FileID by UpdateSites,
        // equals it.
        if (xid != null && xid != Context.FileID) {
          System.Windows.MessageBox.Show("The selected file does not match the unique file ID of the current file.\n\nPlease choose the correct file to overwrite, or upload as a new file.");
          return;
        }

        var svc = Context.Options.GetService();
        var msg = svc.ValidateBuildingModelSelection(siteID, buildingID, modelID, Context.FileID, Context.Filename);
        // A null reply counts as a communication failure and leaves the page without committing.
        if (msg == null) {
          System.Windows.MessageBox.Show("Error communicating with server");
          return;
        }

        // Allow same building model to switch sites
        var oldExternalID = msg.BuildingModelExternalId; // only set if overwriting
        // A blank or whitespace-only external ID counts as none, so a new GUID is generated below.
        if (oldExternalID != null && oldExternalID.Trim()=="") oldExternalID = null;

        var isKnownProjectID = oldExternalID != null;
        var externalID = isKnownProjectID ? oldExternalID : System.Guid.NewGuid().ToString();
        var foundAny = false;
        var utf8encoder = System.Text.Encoding.UTF8;
        // The UTF-8 bytes of the external ID are handed to HashGuid. Each view ID below is
        // compared both in this hashed form and as the raw UniqueId.
        var idbytes = utf8encoder.GetBytes(externalID);

        // Checks that this document is the one uploaded before. If the server lists exported
        // sheets or views, then the stored 3D geometry view or one of those exported views must be
        // found here; when nothing was exported, the check passes.
        var exportSettings = svc.GetDrawingExportSettings(buildingID, modelID);
        var geom3d = "";
        if (exportSettings.BuildingModel?.MainUpload?.GeometrySelection != null) {
          geom3d = ViewSelection.StripExternalID(exportSettings.BuildingModel.MainUpload.GeometrySelection);
        }
        if (exportSettings.Sheets.Any() || exportSettings.Views.Any()) {
          if (!String.IsNullOrWhiteSpace(geom3d)) {
            foreach (var view in Options.Document.Get3DViews()) {
              if (view.UniqueId.HashGuid(idbytes) == geom3d || view.UniqueId == geom3d) {
                foundAny = true;
                break;
              }
            }
          }
          if (!foundAny) {
            if (exportSettings.Sheets.Any() || exportSettings.Views.Any()) {
              // prevViews holds the external IDs of every previously exported sheet and view. The
              // first document view matching one of them, hashed or raw, is enough.
              var prevViews = exportSettings.Sheets.Concat(exportSettings.Views).Select(x => x.ExternalID).ToArray();
              foreach (var view in Options.Document.GetAllViews(true, true)) {
                var exportedNordeBex = view.UniqueId.HashGuid(idbytes);
                if (prevViews.Contains(exportedNordeBex) || prevViews.Contains(view.UniqueId)) {
                  foundAny = true;
                  break;
                }
              }
            }
          }
        } else foundAny = true;

        if (!foundAny) {
          System.Windows.MessageBox.Show("The previously uploaded content (3D view, views or sheets) of the selected file is not present in the current file, so it is most likely another file\n\nPlease choose the correct file to overwrite, or upload as a new file.");
          return;
        }

        // The server may ask for confirmation. Answering No returns before any Options value is
        // written.
        if (msg.ShowMsgBox) {
          if (System.Windows.MessageBox.Show(msg.DisplayMessage, msg.Title, System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.No) {
            return;
          }
        }

        // Options are written only after the file, content and confirmation checks pass.
        // ExternalID is assigned last, after the Box settings step.
        Options.SiteID = siteID;
        Options.SiteProxyUrl = siteProxyUrl;
        Options.AdminSiteRightsID = adminSiteRightsID;
        Options.BuildingID = buildingID;
        Options.BuildingBaseID = baseID;
        Options.BuildingModelID = modelID;
        Options.OldExternalID = oldExternalID;
        Options.OldFileID = xid;
        Options.ModelName = item.ModelName;
        Options.SurroundingsOnly = item.Surroundings;

        // A surroundings-only model exports just the 3D view, so view and sheet exports are
        // switched off and their selections emptied.
        if (Options.SurroundingsOnly) {
          Options.Export3D = true;
          Options.ExportViews = false;
          Options.ExportSheets = false;
          Options.Views = new List<PublishingOptions.SheetSelectionObject>();
          Options.Sheets = new List<PublishingOptions.SheetSelectionObject>();
        }

        // Box settings are fetched only when a Box endpoint is set. An InvalidUserInputException
        // shows its own message, any other error shows a generic one, and either way the commit
        // stops before ExternalID is set.
        if (!string.IsNullOrWhiteSpace(Options.BoxEndpoint)) {
          try
          {
            var boxservice = new BoxService(Options.Auth, 0, Options.BoxEndpoint);
            Options.BoxSettings = boxservice.GetSettingsFromSiteRightID(adminSiteRightsID, modelID);
          } catch (Exception ex)
          {
            if (ex is BoxService.InvalidUserInputException)
            {
                _ = System.Windows.MessageBox.Show(ex.Message);
            }
            else
            {
                _ = System.Windows.MessageBox.Show("Error communicating with server");
            }
            return;
          }
        }

        Options.ExternalID = externalID;
        // CommitComplete fires only after every Options value, ExternalID included, has been
        // assigned.
        CommitComplete();
      }
    }

    private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) {
      if (Visibility == System.Windows.Visibility.Visible) {
      }
    }

    /// <summary>
    /// Context is just DataContext cast to ViewModel, so it is null in design mode. Assigning a new
    /// one does not move the ReadyChanged subscription made in the constructor.
    /// </summary>
    public ViewModel Context {
      get { return (ViewModel)DataContext; }
      set { DataContext = value; }
    }

    /// <summary>
    /// View model bound by the page's XAML. Every setter raises PropertyChanged only when the value
    /// differs, and lists are compared by reference. The loaders therefore build and assign new
    /// lists instead of changing the existing ones.
    /// </summary>
    public class ViewModel : INotifyPropertyChanged {

      private List<object> _sites = new List<object>();
      private object _selectedSite;
      private List<object> _buildings = new List<object>();
      private object _selectedBuilding;
      private List<object> _buildingModels = new List<object>();
      private object _selectedModel;
      private bool _sitesEnabled;
      private bool _buildingsEnabled;
      private bool _buildingModelsEnabled;
      private bool _continueEnabled;
      private string _accountRestrictions;

      private string _message;
      /// <summary>
      /// CreateOperation captures the SynchronizationContext of the thread building the view model,
      /// which is the UI thread when the page constructor creates it. Posts made from pool threads
      /// therefore run there.
      /// </summary>
      private AsyncOperation _asyncOperation = AsyncOperationManager.CreateOperation(null);
      /// <summary>
      /// Filled by UpdateSites on the UI thread. The later loaders and Commit read them when
      /// calling the server.
      /// </summary>
      public string FileID = null;
      public string Filename = null;
      public PublishingOptions Options { get; set; }



      public ViewModel() {
        Sites = new List<object>();
        Buildings = new List<object>();
        BuildingModels = new List<object>();
      }

      public event EventHandler ReadyChanged;

      public List<object> Sites {
        get { return _sites; }
        set {
          if (_sites == value) return;
          _sites = value;
          OnPropertyChanged("Sites");
        }
      }
      public string AccountRestrictions {
        get { return _accountRestrictions; }
        set {
          if (_accountRestrictions == value) return;
          _accountRestrictions = value;
          OnPropertyChanged("AccountRestrictions");
        }
      }
      public List<object> Buildings {
        get { return _buildings; }
        set {
          if (_buildings == value) return;
          _buildings = value;
          OnPropertyChanged("Buildings");
        }
      }
      public List<object> BuildingModels {
        get { return _buildingModels; }
        set {
          if (_buildingModels == value) return;
          _buildingModels = value;
          OnPropertyChanged("BuildingModels");
        }
      }
      public bool SitesEnabled {
        get { return _sitesEnabled; }
        set {
          if (_sitesEnabled == value) return;
          _sitesEnabled = value;
          OnPropertyChanged("SitesEnabled");
        }
      }
      public bool BuildingsEnabled {
        get { return _buildingsEnabled; }
        set {
          if (_buildingsEnabled == value) return;
          _buildingsEnabled = value;
          OnPropertyChanged("BuildingsEnabled");
        }
      }
      public bool BuildingModelsEnabled {
        get { return _buildingModelsEnabled; }
        set {
          if (_buildingModelsEnabled == value) return;
          _buildingModelsEnabled = value;
          OnPropertyChanged("BuildingModelsEnabled");
          // Also raises a change for BuildingEditEnabled, so bindings on that name refresh
          // whenever the model combo is enabled or disabled.
          OnPropertyChanged("BuildingEditEnabled");
        }
      }

      /// <summary>
      /// Reads and writes straight through to Options, so it needs Options to be set.
      /// </summary>
      public bool IsRevitFM {
        get { return Options.IsRevitFM; }
        set {
          if (Options.IsRevitFM == value) return;
          Options.IsRevitFM = value; OnPropertyChanged("IsRevitFM");
        }
      }

      private ExportSettings _ExportSettings;
      public ExportSettings ExportSettings {
        get { return _ExportSettings; }
        set {
          if (_ExportSettings == value) return;
          _ExportSettings = value;
          OnPropertyChanged("ExportSettings");
        }
      }

      /// <summary>
      /// A change also raises "Ready". ReadyChanged is posted to the captured context with a null
      /// sender and null args.
      /// </summary>
      public bool NextEnabled {
        get { return _continueEnabled; }
        set {
          if (_continueEnabled == value) return;
          _continueEnabled = value;
          OnPropertyChanged("Ready");
          OnPropertyChanged("NextEnabled");
          _asyncOperation.Post(state => ReadyChanged?.Invoke(null, null), null);
        }
      }
      public object SelectedSite {
        get { return _selectedSite; }
        set {
          if (_selectedSite == value)
            return;

          _selectedSite = value;
          OnPropertyChanged("SelectedSite");
        }
      }

      public object SelectedBuilding {
        get { return _selectedBuilding; }
        set {
          if (_selectedBuilding == value)
            return;

          _selectedBuilding = value;
          OnPropertyChanged("SelectedBuilding");
        }
      }
      public object SelectedModelItem {
        get { return _selectedModel; }
        set {
          if (_selectedModel == value)
            return;

          _selectedModel = value;
          OnPropertyChanged("SelectedModelItem");
          // Changing the selected model also refreshes any binding on NewEditName.
          OnPropertyChanged("NewEditName");
        }
      }
      public string Message {
        get { return _message; }
        set {
          if (_message == value)
            return;

          _message = value;
          OnPropertyChanged("Message");
        }
      }

      protected void OnPropertyChanged(string propertyName) {
        if (PropertyChanged != null)
          PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }

      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Runs on a pool thread. Dispatcher.Invoke blocks until the document has been read on the UI
      /// thread, so FileID and Filename are set before the server calls that follow.
      /// </summary>
      internal void UpdateSites(object odispatcher) {
        ((System.Windows.Threading.Dispatcher)odispatcher).Invoke((System.Windows.Forms.MethodInvoker)delegate () {
          FileID = Options.Document.ProjectInformation.UniqueId.ToString();
          Filename = BuildingExplorerExport.GetRvtBaseFileName(Options.Document);
        });

        // Issue a call to server to collect settings
        // Error => swallow
        var svc = Options.GetService();
        // A failure to fetch export settings is ignored; null settings only mean nothing is
        // preselected and no restriction text is shown.
        ExportSettings exportSettings = null;
        try {
          exportSettings = svc.GetExportSettings(0, this.FileID, this.Filename, 0);
        } catch {
        }
        ExportSettings = exportSettings;

        var sites = new List<object>();
        try {
          var list = svc.GetUserSites();

          // With two sites the list is ["<select site>", A, B]. With one site it is just [A], so A
          // is selected. With none it holds only the web-interface hint, and on an exception only
          // "<server not responding>". sites[0] therefore always exists.
          if (list.Count > 1) {
            sites.Add(new ServerMessage("<select site>"));
          } else if (list.Count == 0) {
            sites.Add(new ServerMessage("<use web interface to add site>"));
          }
          sites.AddRange(list);
        } catch (Exception) {
          sites.Add(new ServerMessage("<server not responding>"));
        }

        var selectedSite = sites[0];
        // The site the server remembers for this file replaces the first entry as the default,
        // when it is in the list.
        if (exportSettings != null && exportSettings.SelectedSiteID != 0) {
          foreach (var entry in sites) {
            if (entry is ViewSite) {
              var site = entry as ViewSite;
              if (site.ID == exportSettings.SelectedSiteID) {
                selectedSite = site;
                break;
              }
            }
          }
        }

        foreach (var entry in sites) {
          var site = entry as ViewSite;
          if (site != null) {
            var sb = new System.Text.StringBuilder();
            foreach (var type in site.Applications.Distinct()) {
              if (sb.Length>0) sb.Append(", ");
              // Each site name gets a prefix of its distinct application types with display names,
              // for example "Calbedex Field, Calbedex Project: " followed by the name.
              var typeName = type.ToString().Replace("CalbedexQA", "Calbedex Field").Replace("CalbedexBP", "Calbedex Project").Replace("CalbedexFreeBIM", "Calbedex BIM Viewer");
              sb.Append(typeName);
            }
            // Sites with no application types keep their name unchanged.
            if (sb.Length>0) site.Name = sb.ToString() + ": "+site.Name;
          }
        }

        SelectedSite = selectedSite;
        Sites = sites;
        
        if (exportSettings != null) {
          AccountRestrictions = exportSettings.ModelConflictMessage;
        }

        // The combo is enabled only after its list and selection are in place.
        SitesEnabled = true;
      }

      /// <summary>
      /// Returns at once when the selected site is a placeholder. Otherwise export settings are
      /// fetched again for this site, so the remembered building and the restriction text match the
      /// site.
      /// </summary>
      internal void UpdateBuildings(object context) {
        if (!(SelectedSite is ViewSite)) {
          return;
        }

        var site = (ViewSite)SelectedSite;
        var svc = Options.GetService();

        ExportSettings exportSettings = null;
        try {
          exportSettings = svc.GetExportSettings(site.ID, this.FileID, this.Filename, 0);
        } catch {
        }
        ExportSettings = exportSettings;

        if (ExportSettings != null) {
          AccountRestrictions = ExportSettings.ModelConflictMessage;
        }

        ViewBuilding[] buildings = null;
        try {
          buildings = svc.GetSiteBuildings(site.ID).ToArray();
        } catch {
          buildings = null;
        }

        var buildingsList = new List<object>();
        // buildings is null only when the server call threw.
        if (buildings == null)
          buildingsList.Add(new ServerMessage("<server not responding>"));
        else {

          // Uses the same placeholder scheme as the site list, so buildingsList[0] always exists.
          if (buildings.Length > 1) {
            buildingsList.Add(new ServerMessage("<select building>"));
          } else if (buildings.Length == 0) {
            buildingsList.Add(new ServerMessage("<use web interface to add building>"));
          }
          buildingsList.AddRange(buildings);
        }

        object selBuilding = buildingsList[0];

        if (exportSettings != null && exportSettings.SelectedBuildingID != 0) {
          foreach (var obj in buildingsList) {
            if (obj is ViewBuilding) {
              var b = obj as ViewBuilding;
              if (b.BuildingID == exportSettings.SelectedBuildingID) {
                selBuilding = b;
                break;
              }
            }
          }
        }

        SelectedBuilding = selBuilding;
        Buildings = buildingsList;
        BuildingsEnabled = true;
      }

      /// <summary>
      /// NextEnabled becomes true for any real ModelListItem, "&lt;new file&gt;" included; that
      /// item has no Model and sends model ID 0. If the call fails, AccountRestrictions shows
      /// "Could not contact server" and ExportSettings becomes null.
      /// </summary>
      internal void UpdateRestrictionsInfo(object context) {
        var svc = Options.GetService();
        NextEnabled = SelectedModelItem is BuildingSelection.ViewModel.ModelListItem;
        var model = NextEnabled ? ((BuildingSelection.ViewModel.ModelListItem)SelectedModelItem).Model : null;
        var site = SelectedSite as ViewSite;

        ExportSettings settings = null;
        try {
          settings = svc.GetExportSettings(site != null ? site.ID : 0, FileID, Filename, model != null ? model.ID : 0);
        } catch {
          AccountRestrictions = "Could not contact server";
        }

        ExportSettings = settings;
        if (settings != null) {
          AccountRestrictions = settings.ModelConflictMessage;
        }
      }

      /// <summary>
      /// Adds the model name to the file name. For example, "house.rvt" with model "Ground" becomes
      /// "house.rvt - Ground". A later call with cleanold true and model "Roof" first cuts at the
      /// first " - " back to "house.rvt", then gives "house.rvt - Roof". A model named "From Revit"
      /// or "" adds nothing.
      /// </summary>
      internal static void UpdateFileName(ModelListItem item, bool cleanold = true) {
        var sep = " - ";
        if (item.FileName.Contains(sep) && cleanold) {
          // prev name
          item.FileName = item.FileName.Substring(0, item.FileName.IndexOf(sep));
        }
        if (item.ModelName != "From Revit" && item.ModelName != "") {
          item.FileName = item.FileName + sep + item.ModelName;
        }
      }

      /// <summary>
      /// Returns at once when the selected building is a placeholder. It does not fetch export
      /// settings itself, so the remembered model comes from the ExportSettings already loaded.
      /// </summary>
      internal void UpdateBuildingModels(object context) {
        if (!(SelectedBuilding is ViewBuilding)) {
          return;
        }

        var building = (ViewBuilding)SelectedBuilding;
        var svc = Options.GetService();

        List<ViewBuildingModel> list;
        // A failure of either call shows the server placeholder instead of the models.
        try {
          list = svc.GetBuildingModels(building.BuildingID);
          Options.LevelsAllowed = svc.GetSiteRestrictions(building.BuildingID, null).LevelsAllowed;
        } catch {
          list = null;
        }

        var items = new List<object>();
        object noNameItem = null;
        if (list == null)
          items.Add(new ServerMessage("<server not responding>"));
        else {
          var models = new List<BuildingSelection.ViewModel.ModelListItem>();
          foreach (var item in list) {
            var model = new BuildingSelection.ViewModel.ModelListItem() {
              Model = item,
              FileName = item.MainUpload != null ? item.MainUpload.FileName : null,
              ModelName = item.Name,
              Surroundings = item.Surroundings
            };

            // The first model without an uploaded file name becomes the default selection, unless
            // the server remembers another model.
            if (model.FileName == "" || model.FileName == null) {
              model.FileName = "<empty file>";
              if (noNameItem == null)
                noNameItem = model;
            }

            UpdateFileName(model, false);

            models.Add(model);
          }
          // "<select>" is added only when at least one model exists.
          if (models.Count > 0) items.Add(new ServerMessage("<select>"));

          // "<new file>" is offered unless some model's FileName equals this document's file name.
          // UpdateFileName has already appended model names, so only models named "From Revit" or
          // "" can match exactly.
          if (!models.Any(c => c.FileName == Filename)) {
            items.Add(new BuildingSelection.ViewModel.ModelListItem() { FileName = "<new file>", ModelName = null, Surroundings = false, Model = null });
          }
          items.AddRange(models);
        }

        // Without an unnamed-file model, the first item is the default: "<select>", "<new file>"
        // or the server message. For example, no models and no name match give just ["<new
        // file>"], which becomes selected and later enables Next.
        if (noNameItem == null) noNameItem = items[0];

        object selModel = noNameItem;
        if (ExportSettings != null && ExportSettings.SelectedModelID != 0) {
          foreach (object item in items) {
            if (item is BuildingSelection.ViewModel.ModelListItem) {
              var model = (item as BuildingSelection.ViewModel.ModelListItem).Model;
              if (model != null && model.ID == ExportSettings.SelectedModelID) {
                selModel = item;
                break;
              }
            }
          }
        }

        SelectedModelItem = selModel;
        BuildingModels = items;
        BuildingModelsEnabled = true;

        // Called directly rather than queued, so NextEnabled and the restriction text follow the
        // new default selection on this same thread.
        UpdateRestrictionsInfo(null);
      }

      public class ModelListItem {
        public bool Surroundings;
        public ViewBuildingModel Model;
        public string FileName { get; set; }
        public string ModelName { get; set; }

        // The file combo shows the file name, with the model name UpdateFileName adds.
        public override string ToString() { return FileName; }
      }

    }
    /// <summary>
    /// Clears and disables everything below the site and turns off Next before the background load.
    /// A placeholder site makes UpdateBuildings return at once, leaving buildings disabled.
    /// </summary>
    private void SiteChanged(object sender, SelectionChangedEventArgs e) {
      Context.Buildings = new List<object>();
      Context.BuildingsEnabled = false;
      Context.BuildingModels = new List<object>();
      Context.BuildingModelsEnabled = false;
      Context.NextEnabled = false;

      System.Threading.ThreadPool.QueueUserWorkItem(Context.UpdateBuildings);
    }

    /// <summary>
    /// Clears and disables the model combo and turns off Next; UpdateBuildingModels returns at once
    /// for a placeholder building.
    /// </summary>
    private void BuildingChanged(object sender, SelectionChangedEventArgs e) {
      Context.BuildingModels = new List<object>();
      Context.BuildingModelsEnabled = false;
      Context.NextEnabled = false;

      System.Threading.ThreadPool.QueueUserWorkItem(Context.UpdateBuildingModels);
    }
    /// <summary>
    /// Only a selection that adds an item queues the restrictions refresh; a change with nothing
    /// added does nothing.
    /// </summary>
    private void ModelChanged(object sender, SelectionChangedEventArgs e) {

      if (e.AddedItems.Count>0) {
        System.Threading.ThreadPool.QueueUserWorkItem(Context.UpdateRestrictionsInfo);
      }
    }

    /// <summary>
    /// Opens a fixed web address through the shell, in whatever program handles it.
    /// </summary>
    private void OpenBrowserClick(object sender, System.Windows.RoutedEventArgs e) {
      Process.Start("http://portal.example/service/redirection.aspx");
    }

    /// <summary>
    /// Walks up the visual tree to the enclosing Window so the dialog has an owner. The cast
    /// expects a real building to be selected.
    /// </summary>
    private void NewEdit_Click(object sender, RoutedEventArgs e) {

      DependencyObject parent = this;
      while (parent != null && !(parent is Window))
        parent = VisualTreeHelper.GetParent(parent);

      var buildingID = (int?)((ViewBuilding)Context.SelectedBuilding).BuildingID;
      FormNewModel form;
      var modelItem = Context.SelectedModelItem as ViewModel.ModelListItem;
      bool hasPhasing = false;
      // For the "<new file>" item Model is null, so the lookup throws inside the try and
      // hasPhasing stays false. Any other server failure is swallowed the same way.
      if (modelItem != null && buildingID != null) {
        try {
          var exportSettings = Options.GetService().GetDrawingExportSettings(buildingID.Value, modelItem.Model.ID);
          hasPhasing = exportSettings.Sheets.Count > 0;
        }
        catch {
        }
        form = new FormNewModel(parent as Window, modelItem.ModelName, modelItem.Surroundings, hasPhasing);
      } else {
        form = new FormNewModel(parent as Window, "", false, hasPhasing);
      }
      ModalWindowHelper.Instance.ShowDialogCentered(form);

      // Only an accepted dialog changes the selected item, and UpdateFileName then replaces the
      // old model suffix. With no model item selected, the model list is reloaded whatever the
      // dialog returned.
      if (modelItem!=null) {
        if (form.DialogResult == true) {
          modelItem.ModelName = form.ModelName;
          modelItem.Surroundings = form.Surroundings;
          BuildingSelection.ViewModel.UpdateFileName(modelItem);
        }
      } else {
        // BuildingChanged does not use its event args, so passing null is enough to reload the
        // model list.
        BuildingChanged(this, null); // update right panel
      }
    }

    private void BrowserBuildingSelection_Click(object sender, RoutedEventArgs e)
    {

    }
  }

}
