/*
 * Hosts a shared web view inside a dockable Revit pane and connects the page's commands to Revit
 * actions. OnShow attaches the view once and waits for it to become ready, then navigates it to
 * the component named by _Method with the current project id; later calls only reload the page.
 * Commands coming back from the page open modal comment windows, export a screenshot of the
 * current view, switch the active view to a drawing, or build a 3D view from IFC-style GUIDs. A
 * static ElementId-to-GUID cache keeps those GUIDs between calls, and each modal window locks the
 * page until its Closed handler unlocks it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin.BoxComment;
using RevitPlugin.ExternalEvents;
using Newtonsoft.Json.Linq;
using Calbedex.Shared.Geometry3D;

// ReSharper disable InconsistentNaming

namespace RevitPlugin.Forms
{
    public partial class FormBoxComments : Page, IDockablePaneProvider
    {
        /// <summary>
        /// Set by OnShow and Reload; OnShutdown uses it being non-null to tell whether the pane was
        /// ever shown.
        /// </summary>
        private UIApplication _Application;
        private readonly BoxCommentShared _BoxCommentShared;
        /// <summary>
        /// Null until the first OnShow, then the shared instance taken from _BoxCommentShared.
        /// </summary>
        private BoxCommentWebView _WebView;
        /// <summary>
        /// Fixed to WebAll_Method in the constructor and sent as the component name with every
        /// navigation and custom command.
        /// </summary>
        private readonly string _Method;

        /// <summary>
        /// True once the view sits in Grid with its handlers attached; OnError and OnShutdown clear
        /// it so the next OnShow attaches the view again.
        /// </summary>
        private bool _WebViewInitialized;

        /// <summary>
        /// Static, so it outlives instances; it maps each element to its lower-case 22-character
        /// GUID and is pruned to the document's current elements on every isolation request.
        /// </summary>
        private static Dictionary<ElementId, string> _ElementCache = new Dictionary<ElementId, string>();

        /// <summary>
        /// A 64-character alphabet: ConvertToIFCGuid indexes it with base-64 digit values 0 to 63.
        /// </summary>
        private readonly static string s_ConversionTable_2X =
            "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz_$";

        public FormBoxComments(BoxCommentShared boxCommentShared)
        {
            this._BoxCommentShared = boxCommentShared;
            this._Method = BoxCommentShared.WebAll_Method;
            InitializeComponent();
        }

        public void OnShow(UIApplication application)
        {
            _Application = application;

            //if uninitialized, get from shared
            if (!_WebViewInitialized)
            {
                // The same view object is shared through BoxCommentShared, so it is added to this
                // Grid rather than created here.
                _WebView = _BoxCommentShared.BoxCommentWebAll;

                Grid.Children.Add(_WebView.View);
                _WebViewInitialized = true;

                SetDisplay(true);

                _WebView.CommandReceived += WebView_OnCommandReceived;

                UpdateLayout();
                // Refresh decides, from the view's current state, whether to navigate now or wait
                // for a state change.
                Refresh();
            }
            else //if already initialized, reload or re-navigate project
            {
                // The handlers are already attached, so only a page reload and a layout nudge are
                // needed.
                Reload(application);
            }
        }

        public void Reload(UIApplication application)
        {
            _Application = application;
            Send_ReloadPage();
            Resize();
        }

        internal void SetDisplay(bool display)
        {
            // _WebView is null until the first OnShow, e.g. after a cancelled login.
            if (_WebView != null) _WebView.Displaying = display;
        }

        /// <summary>
        /// Detaches both handlers, removes and disposes the view, and hides the pane; because the
        /// flag is cleared, a later OnShow starts over with whatever view _BoxCommentShared then
        /// holds.
        /// </summary>
        private void OnError()
        {

            _WebView.StateChangeEvent -= WebView_OnStateChangeEvent;
            _WebView.CommandReceived -= WebView_OnCommandReceived;

            this.Grid.Children.Remove(_WebView.View);
            SetDisplay(false);
            this._WebViewInitialized = false;
            this._WebView.Dispose();

            BoxComment.BoxComments.HideDockableWindow();
        }

        /// <summary>
        /// Unlike OnError, this detaches the view but does not dispose it.
        /// </summary>
        public void OnShutdown()
        {
            if (_Application != null)
            {
                _WebView.StateChangeEvent -= WebView_OnStateChangeEvent;
                _WebView.CommandReceived -= WebView_OnCommandReceived;

                Grid.Children.Remove(_WebView.View);
                SetDisplay(false);
                _WebViewInitialized = false;
            }
        }

        /// <summary>
        /// Ready runs the Ready handling at once and then subscribes; Initializing only subscribes,
        /// so navigation waits for the next state change.
        /// </summary>
        private void Refresh()
        {
            switch (_WebView.State)
            {
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Error:
                    {
                        string msg = "An error occured in refresh for " + _Method;
                        this._BoxCommentShared.HandleError(msg, true);
                        OnError();
                        break;
                    }
                case BoxCommentWebView.WebViewState.Ready:
                    {
                        WebView_OnStateChangeEvent(this, BoxCommentWebView.WebViewState.Ready);
                        _WebView.StateChangeEvent += WebView_OnStateChangeEvent;
                        break;
                    }
                case BoxCommentWebView.WebViewState.Initializing:
                    {
                        _WebView.StateChangeEvent += WebView_OnStateChangeEvent;
                        break;
                    }
            }


        }

        /// <summary>
        /// Any state other than Ready counts as an error here, so once subscribed, even a change
        /// back to Initializing tears the pane down through OnError.
        /// </summary>
        private void WebView_OnStateChangeEvent(object sender, BoxCommentWebView.WebViewState state)
        {
            switch (state)
            {
                case BoxCommentWebView.WebViewState.Undefined:
                case BoxCommentWebView.WebViewState.Initializing:
                case BoxCommentWebView.WebViewState.Error:
                    {
                        string msg = "An error occured in ready for '" +
                                     _Method + "', webViewState: " + Enum.GetName(typeof(BoxCommentWebView.WebViewState), state);
                        this._BoxCommentShared.HandleError(msg, true);
                        OnError();
                        break;
                    }
                case BoxCommentWebView.WebViewState.Ready:
                    {

                        // The layout nudge comes before navigation so the page loads at the pane's
                        // actual size.
                        this.Resize();

                        var message = new JObject
                        {
                            { "ProjectID", BoxCommentShared.ProjectID.Value}
                        };
                        _WebView.NavigateToComponent(this._Method, message);
                        break;
                    }
            }

        }

        /// <summary>
        /// Resizes the webview if slightly off.
        /// Use if bad resize is detected.
        /// </summary>
        private void Resize()
        {
            Grid.Width = Math.Max(0, Grid.ActualWidth - 1);
            Grid.Height = Math.Max(0, Grid.ActualHeight - 1);
            UpdateLayout();

            Grid.Width = Double.NaN;
            Grid.Height = Double.NaN;
            UpdateLayout();
        }

        /// <summary>
        /// Arguments are read by key with explicit casts, so a command missing a key or carrying a
        /// value of the wrong type throws inside this handler.
        /// </summary>
        private void WebView_OnCommandReceived(object sender, CommandHandle e)
        {
            switch (e.Command)
            {
                case "Init":
                    Handle_Init();
                    break;

                case "OpenComment":
                    var commentID = (int)e.Arguments["commentID"];
                    Handle_OpenComment(commentID);
                    break;

                case "AddComment":
                    Handle_AddComment();
                    break;

                case "SelectFile":
                    var id = e.Arguments["drawingExternalID"];
                    Handle_SelectFile((string)id.Value);
                    break;

                case "SelectModel":

                    var c_commentID = (int)e.Arguments["commentID"];

                    var isolationIFCGuids = e.Arguments["isolationIFCGuids"].ToObject<List<string>>();
                    var selectionIFCGuids = e.Arguments["selectionIFCGuids"].ToObject<List<string>>();
                    var viewPoint = e.Arguments["viewPoint"].ToObject<Double3>();
                    var direction = e.Arguments["direction"].ToObject<Double3>();
                    var upVector = e.Arguments["upVector"].ToObject<Double3>();
                    var name = (string)e.Arguments["name"];

                    // Decides in IsolateElementsInModelByIDs whether the isolation GUIDs are
                    // hidden from an otherwise visible model or are the only elements shown.
                    var defaultVisible = (bool)e.Arguments["defaultVisible"];

                    Handle_SelectModel(
                        c_commentID, isolationIFCGuids, selectionIFCGuids, viewPoint, direction, upVector, name, defaultVisible);

                    break;

                case "CloseWindow":
                    Handle_CloseWindow();
                    break;

                case "ChangeProject":
                    Handle_ChangeProject();
                    break;

                // Unknown commands are reported but leave the view attached.
                default:
                    string msg = "Unknown command: " + e.Command + " in method: " + this._Method;
                    this._BoxCommentShared.HandleError(msg, true);
                    break;
            }
        }

        private void Handle_Init()
        {
            Send_ReloadPage();
        }

        private void Handle_OpenComment(int commentID)
        {
            ShowBoxComment(commentID);
            return;
        }

        private void Handle_AddComment()
        {
            var url64 = GetImageScreenshot();
            ShowAddBoxComment(url64);
        }

        private void Handle_SelectFile(string drawingExternalID)
        {
            SelectFileByExternalID(drawingExternalID);
        }


        private void Handle_SelectModel(
            int commentID,
            List<string> isolationIFCGuids, List<string> selectionIFCGuids,
            Double3 viewPoint, Double3 direction, Double3 upVector,
            string name, bool defaultVisible)
        {

            IsolateElementsInModelByIDs(commentID, isolationIFCGuids, selectionIFCGuids,
                viewPoint, direction, upVector, name, defaultVisible);
        }

        /// <summary>
        /// Closing goes through OnError, so the view is disposed and the pane hidden just as after
        /// a failure.
        /// </summary>
        private void Handle_CloseWindow()
        {
            this.OnError();
        }

        private void Handle_ChangeProject()
        {
            ShowChangeProject();
        }


        private void Send_ReloadPage()
        {
            var commandName = "reloadPage";
            _WebView.SendCustomCommand(this._Method, commandName, null);
        }

        private void Send_LockPage()
        {
            var commandName = "lockPage";
            _WebView.SendCustomCommand(this._Method, commandName, null);
        }
        private void Send_UnlockPage()
        {
            var commandName = "unlockPage";
            _WebView.SendCustomCommand(this._Method, commandName, null);
        }

        private void Send_DrawingNotFound()
        {
            var commandName = "drawingNotFound";
            _WebView.SendCustomCommand(this._Method, commandName, null);
        }
        private void Send_ModelNotFound()
        {
            var commandName = "modelNotFound";
            _WebView.SendCustomCommand(this._Method, commandName, null);
        }



        /// <summary>
        /// Exports the active view as a PNG to a temporary file, reads it back, deletes the file
        /// and returns it as a data URL for the add-comment window.
        /// </summary>
        private string GetImageScreenshot()
        {
            Document doc = this._Application.ActiveUIDocument.Document;
            string path = Calbedex.Shared.Globals.GetTempFileName("png");
            ImageExportOptions opt = new ImageExportOptions
            {
                PixelSize = 1280,
                FilePath = path,
                ZoomType = ZoomFitType.FitToPage,
                FitDirection =  FitDirectionType.Horizontal, HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG, 
                ImageResolution = ImageResolution.DPI_600, ExportRange = ExportRange.CurrentView
            };
            doc.ExportImage(opt);
            string base64 = Convert.ToBase64String(File.ReadAllBytes(path));
            File.Delete(path);
            return "data:image/png;base64," + base64;
        }

        /// <summary>
        /// Converts every element in the document to a GUID, maps the incoming GUID lists back to
        /// element ids, and raises the 3D view event; the page receives modelNotFound when nothing
        /// visible or selected matches.
        /// </summary>
        private void IsolateElementsInModelByIDs(
            int commentID,
            List<string> isolationIFCGuids, List<string> selectionIFCGuids,
            Double3 viewPoint, Double3 direction, Double3 upVector,
            string name, bool defaultVisible)
        {
            var doc = _Application.ActiveUIDocument.Document;

            var elementTypeFilter = new ElementIsElementTypeFilter(false);
            var notElementTypeFilter = new ElementIsElementTypeFilter(true);

            // The two filters are inverses of each other, so their OR passes every element, both
            // types and instances.
            var allElementsFilter = new LogicalOrFilter(elementTypeFilter, notElementTypeFilter);
            var elements = (new FilteredElementCollector(doc)).WherePasses(allElementsFilter);

            //add missing items to cache
            var missingKeys = elements.ToElements()
                .Where(e => !_ElementCache.ContainsKey(e.Id))
                .Select(e => new
                {
                    element = e,
                    guid =
                    ExportUtils.GetExportId(e.Document, e.Id)
                });

            // Keeps only cached entries whose element still exists in the document, dropping ids
            // of deleted elements.
            _ElementCache = elements.ToElements()
                .Where(e => _ElementCache.ContainsKey(e.Id))
                .ToDictionary(e => e.Id, e => _ElementCache[e.Id]);

            foreach (var e in missingKeys)
            {
                // Cached GUIDs are lower-case, and the Contains lookups below are case-sensitive,
                // so GUIDs from the page only match if they are lower-case too.
                _ElementCache.Add(e.element.Id, ConvertToIFCGuid(e.guid).ToLower());
            }

            // A lookup rather than a dictionary because several elements may share a GUID; each
            // match below takes only the first element.
            var elemsByGuid = _ElementCache.ToLookup(
                e => e.Value,
                e => e.Key);



            //filter out ids with no Ref

            var visibleElements = new List<ElementId> { };

            // Example: cached GUIDs a, b and c with isolation list [b]; true makes a and c
            // visible, false makes only b visible.
            if (defaultVisible) //model ids are included
            {
                visibleElements =
                    elemsByGuid.Where(g => !isolationIFCGuids.Contains(g.Key))
                    .Select(g => g.First())
                    .ToList();
            }
            else // model ids are excluded
            {
                // GUIDs that match no element are dropped silently.
                visibleElements =
                    isolationIFCGuids.Where(g => elemsByGuid.Contains(g))
                    .Select(g => elemsByGuid[g].First())
                    .ToList();
            }


            var selectedElements =
                selectionIFCGuids.Where(g => elemsByGuid.Contains(g))
                .Select(g => elemsByGuid[g].First())
                .ToList();


            // The view is still built when only one of the two lists is empty.
            if (visibleElements.Count() == 0 && selectedElements.Count() == 0)
            {
                Send_ModelNotFound();
                return;
            }

            Create3dView(commentID, viewPoint, direction, upVector, visibleElements, selectedElements, name);
        }

        /// <summary>
        /// Converts the page's vectors to Revit XYZ values and raises the external event; the view
        /// itself is built later, when that event runs.
        /// </summary>
        private void Create3dView(
            int commentID, 
            Double3 viewPoint, Double3 direction, Double3 upVector,
            List<ElementId> isolationElements, 
            List<ElementId> selectionElements,
            string name)
        {

            var args = new Create3dView_Args()
            {
                CommentID = commentID,
                Name = name,
                ViewPoint = viewPoint.ToXYZ(),
                Direction = direction.ToXYZ(),
                UpVector = upVector.ToXYZ(),
                IsolationElements = isolationElements,
                SelectionElements = selectionElements
            };

            this._BoxCommentShared.RevitFunctions.IsolationView.Raise(args);
        }

        /// <summary>
        /// Encodes the 128-bit GUID as 22 characters of six base-64 digits each: one 8-bit block in
        /// 2 characters (64^2 covers 256 values) and five 24-bit blocks in 4 characters each (64^4
        /// equals 2^24).
        /// </summary>
        private static string ConvertToIFCGuid(Guid guid)
        {

            // Compress the guid by encoding blocks of its individual bytes 
            // using 64 different numeric & alpha characters.         

            byte[] bytes = guid.ToByteArray();

            // ToByteArray stores the first three GUID fields little-endian, so bytes 3,2,1,0 then
            // 5,4 then 7,6 are taken in reverse to restore the GUID's written byte order before
            // splitting it into blocks.
            ulong[] vals = new ulong[6];
            vals[0] = (ulong)bytes[3];
            vals[1] = (ulong)bytes[2] * 0x10000 + (ulong)bytes[1] * 0x100 + (ulong)bytes[0];
            vals[2] = (ulong)bytes[5] * 0x10000 + (ulong)bytes[4] * 0x100 + (ulong)bytes[7];
            vals[3] = (ulong)bytes[6] * 0x10000 + (ulong)bytes[8] * 0x100 + (ulong)bytes[9];
            vals[4] = (ulong)bytes[10] * 0x10000 + (ulong)bytes[11] * 0x100 + (ulong)bytes[12];
            vals[5] = (ulong)bytes[13] * 0x10000 + (ulong)bytes[14] * 0x100 + (ulong)bytes[15];

            char[] cstr64 = new char[22];
            int encodedIndex = 0;
            for (int i = 0; i < 6; i++)
            {
                int numCharsToWrite = 4;
                if (i == 0)
                {
                    // The first block holds a single byte and is fully encoded in 2 characters.
                    numCharsToWrite = 2;
                }
                for (int j = 0; j < numCharsToWrite; j++)
                {
                    // Digits are written from the end of the block backwards, so the most
                    // significant digit comes first; e.g. a first block of 65 gives 65 % 64 = 1 at
                    // the second position and 65 / 64 = 1 at the first.
                    cstr64[encodedIndex + numCharsToWrite - j - 1] = s_ConversionTable_2X[(int)(vals[i] % 64)];
                    vals[i] /= 64;
                }
                encodedIndex += numCharsToWrite;
            }

            return new string(cstr64);
        }

        /// <summary>
        /// The page receives drawingNotFound when the id is empty, the service returns no drawing
        /// or a blank fragment id, or no view has that UniqueId.
        /// </summary>
        private void SelectFileByExternalID(string drawingExternalID)
        {
            bool selected = false;

            var client = this._BoxCommentShared.GetCADClient();

            CADService.DrawingModelData drawing = null;
            if (!String.IsNullOrEmpty(drawingExternalID))
            {
                drawing = client.GetModelFromDrawing(BoxCommentShared.SiteID.Value, drawingExternalID);
            }

            if (drawing != null && !String.IsNullOrWhiteSpace(drawing.FragmentExternalID))
            {
                UIDocument uidoc = _Application.ActiveUIDocument;
                var view = DocumentHelper.GetAllViews(uidoc.Document, true, true)
                    .Where(v => v.UniqueId == drawing.FragmentExternalID)
                    .SingleOrDefault();

                if (view != null)
                {
                    uidoc.ActiveView = view;
                    selected = true;
                }
            }

            if (!selected)
            {
                Send_DrawingNotFound();
            }
        }


        /// <summary>
        /// Shared by all three modal windows: it always unlocks the page, then either navigates
        /// again when the project changed or reloads when asked, with the project change taking
        /// precedence.
        /// </summary>
        private void Window_OnClosed(object sender, EventArgs e)
        {
            (sender as Window).Closed -= Window_OnClosed;

            // A plain EventArgs would make args null here, so every window wired to this handler
            // must raise Closed with BoxCommentClosedArgs.
            var args = e as BoxCommentClosedArgs;

            Send_UnlockPage();
            if (args.ProjectChanged)
            {
                var message = new JObject
                {
                    { "ProjectID", BoxCommentShared.ProjectID.Value}
                };
                _WebView.NavigateToComponent(this._Method, message);
            }
            else if (args.ReloadRequired)
            {
                Send_ReloadPage();
            }

        }

        private void ShowBoxComment(int commentID)
        {
            var window = new FormBoxCommentShow(commentID, _BoxCommentShared);
            // Locked before the window is shown; Window_OnClosed performs the matching unlock.
            Send_LockPage();
            window.Closed += Window_OnClosed;
            ModalWindowHelper.Instance.ShowDialogCentered(window);
        }

        private void ShowAddBoxComment(string base64url)
        {
            var window = new FormBoxCommentAdd(base64url, _BoxCommentShared);
            Send_LockPage();
            window.Closed += Window_OnClosed;
            ModalWindowHelper.Instance.ShowDialogCentered(window);
        }

        private void ShowChangeProject()
        {
            var window = new FormBoxCommentProjectChooser(_BoxCommentShared, BoxCommentShared.ProjectID);
            Send_LockPage();
            window.Closed += Window_OnClosed;
            ModalWindowHelper.Instance.ShowDialogCentered(window);
        }

        /// <summary>
        /// Registers the page as a dockable pane that stays hidden until shown and docks on the
        /// right side.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.VisibleByDefault = false;
            data.FrameworkElement = this;

            data.InitialState = new DockablePaneState();
            data.InitialState.DockPosition = DockPosition.Right;
        }
    }
}
