// Stand-in for the Revit API (Autodesk.Revit.UI, .UI.Events): plain types holding what is put in them; nothing is shown.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; set; }
        public event EventHandler<ApplicationClosingEventArgs> ApplicationClosing;
        // Stand-in only: the host program raises ApplicationClosing when it closes.
        public void OnApplicationClosing() => ApplicationClosing?.Invoke(this, new ApplicationClosingEventArgs());
        public DockablePane GetDockablePane(DockablePaneId id) => DockablePane.Get(id);
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public View ActiveView { get => Document.ActiveView; set => Document.ActiveView = value; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    // A raised event waits until Revit is ready for API calls; here the host program or a test says when, with RunPending.
    public class ExternalEvent
    {
        static readonly List<ExternalEvent> pending = new List<ExternalEvent>();
        readonly IExternalEventHandler handler;
        ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }
        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            lock (pending)
            {
                if (pending.Contains(this)) return ExternalEventRequest.Pending;
                pending.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        // Stand-in only: runs the handlers of the raised events once each, in the order they were raised.
        public static void RunPending(UIApplication app)
        {
            List<ExternalEvent> run;
            lock (pending) { run = new List<ExternalEvent>(pending); pending.Clear(); }
            foreach (var e in run) e.handler.Execute(app);
        }
    }

    public class UIControlledApplication
    {
        readonly Dictionary<string, List<RibbonPanel>> tabs = new Dictionary<string, List<RibbonPanel>>();
        public Autodesk.Revit.ApplicationServices.ControlledApplication ControlledApplication { get; } = new Autodesk.Revit.ApplicationServices.ControlledApplication();
        public event EventHandler<ViewActivatedEventArgs> ViewActivated;
        public event EventHandler<DockableFrameVisibilityChangedEventArgs> DockableFrameVisibilityChanged;
        // Stand-in only: the host program raises ViewActivated when it opens a model's view.
        public void OnViewActivated() => ViewActivated?.Invoke(this, new ViewActivatedEventArgs());

        public void CreateRibbonTab(string tabName)
        {
            if (tabs.ContainsKey(tabName)) throw new Autodesk.Revit.Exceptions.ArgumentException("The tab already exists.");
            tabs[tabName] = new List<RibbonPanel>();
        }

        // Stand-in only: the tabs made, for the host program to show.
        public ICollection<string> TabNames => tabs.Keys;
        /// <summary>
        /// A tab that was never created throws KeyNotFoundException here; Revit throws its own
        /// ArgumentException instead.
        /// </summary>
        public List<RibbonPanel> GetRibbonPanels(string tabName) => new List<RibbonPanel>(tabs[tabName]);
        /// <summary>
        /// Accepts a panel name already used on the tab, which Revit rejects with an
        /// ArgumentException; an unknown tab throws KeyNotFoundException here rather than Revit's
        /// ArgumentException.
        /// </summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName) { var p = new RibbonPanel(panelName); tabs[tabName].Add(p); return p; }
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) => DockablePane.Register(id, title, provider);
        public DockablePane GetDockablePane(DockablePaneId id) => DockablePane.Get(id);
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<RibbonItemData> Items { get; } = new List<RibbonItemData>();
        /// <summary>
        /// Returns a bare RibbonItem not tied to the data, where Revit returns the matching item
        /// type, such as a PushButton for PushButtonData; a repeated item name is kept here, while
        /// Revit throws.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData itemData) { Items.Add(itemData); return new RibbonItem(); }
    }

    public class RibbonItem { }
    public abstract class RibbonItemData { }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) { Name = name; Text = text; AssemblyName = assemblyName; ClassName = className; }
        public string Name { get; }
        public string Text { get; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        // The images are held untyped, so that a button's other data can be read where WPF is missing (Mono).
        public ImageSource Image { get => (ImageSource)image; set => image = value; }
        public ImageSource LargeImage { get => (ImageSource)largeImage; set => largeImage = value; }
        object image, largeImage;
        public string AvailabilityClassName { get; set; }
    }

    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Close = 32 }
    public enum TaskDialogResult { None = 0, Ok = 1 }

    public class TaskDialog
    {
        // Stand-in only: the dialog is written to the console, and Ok is the answer.
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            Console.WriteLine("[" + title + "] " + mainInstruction);
            return TaskDialogResult.Ok;
        }
        public static TaskDialogResult Show(string title, string mainInstruction) => Show(title, mainInstruction, TaskDialogCommonButtons.Close);
    }

    public class DockablePaneId
    {
        public DockablePaneId(Guid value) { Guid = value; }
        public Guid Guid { get; }
        public override bool Equals(object obj) => obj is DockablePaneId o && o.Guid == Guid;
        public override int GetHashCode() => Guid.GetHashCode();
        public static bool operator ==(DockablePaneId a, DockablePaneId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DockablePaneId a, DockablePaneId b) => !(a == b);
    }

    // Registered panes are kept per id; showing one only sets its state.
    public class DockablePane : IDisposable
    {
        static readonly Dictionary<DockablePaneId, DockablePane> panes = new Dictionary<DockablePaneId, DockablePane>();
        bool shown;
        DockablePane(DockablePaneId id, string title) { Id = id; Title = title; }
        public DockablePaneId Id { get; }
        public string Title { get; }

        internal static void Register(DockablePaneId id, string title, IDockablePaneProvider provider)
        {
            if (panes.ContainsKey(id)) throw new Autodesk.Revit.Exceptions.ArgumentException("The pane is already registered.");
            var data = new DockablePaneProviderData();
            provider.SetupDockablePane(data);
            panes[id] = new DockablePane(id, title) { shown = data.VisibleByDefault };
        }

        internal static DockablePane Get(DockablePaneId id)
            => panes.TryGetValue(id, out var p) ? p : throw new Autodesk.Revit.Exceptions.ArgumentException("No pane is registered with this id.");

        public static bool PaneExists(DockablePaneId id) => panes.ContainsKey(id);
        public bool IsShown() => shown;
        public void Show() { shown = true; }
        public void Hide() { shown = false; }
        public void Dispose() { }
    }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePaneProviderData
    {
        public bool VisibleByDefault { get; set; } = true;
        public FrameworkElement FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; }
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; }
    }

    public enum DockPosition { Top, Left, Right, Bottom, Floating, Tabbed }

    public class PreviewControl : System.Windows.Controls.UserControl, IDisposable
    {
        public PreviewControl(Document document, ElementId viewId) { Document = document; ViewId = viewId; }
        public Document Document { get; }
        public ElementId ViewId { get; }
        public void Dispose() { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        ICollection<ElementId> ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(ids);
        public void SetElementIds(ICollection<ElementId> elementIds) { ids = new List<ElementId>(elementIds); }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ApplicationClosingEventArgs : EventArgs { }

    public class ViewActivatedEventArgs : EventArgs { }

    public class DockableFrameVisibilityChangedEventArgs : EventArgs
    {
        public DockablePaneId PaneId { get; set; }
    }

    public class IdlingEventArgs : EventArgs
    {
        public bool RaiseWithoutDelay { get; private set; }
        public void SetRaiseWithoutDelay() { RaiseWithoutDelay = true; }
    }
}
