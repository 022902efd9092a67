using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitPlugin.ExternalEvents
{
    /// <summary>
    /// The model changes the comments pane asks for. The pane's web page calls in outside any
    /// Revit API context, so each change goes through a Revit external event and runs when Revit
    /// calls its handler. Must be created inside a Revit command.
    /// </summary>
    public class BoxCommentExternals
    {
        public IsolationViewHandler IsolationView { get; private set; }

        public BoxCommentExternals()
        {
            IsolationView = new IsolationViewHandler();
        }
    }

    /// <summary>
    /// Shows a comment's elements in a 3D view of their own: the view named after the comment is
    /// made (or reused when it exists), turned to the comment's camera, the other elements are
    /// hidden temporarily and the comment's elements are selected.
    /// </summary>
    public class IsolationViewHandler : IExternalEventHandler
    {
        private readonly ExternalEvent _Event;
        private Create3dView_Args _Args;

        public IsolationViewHandler()
        {
            _Event = ExternalEvent.Create(this);
        }

        /// <summary>
        /// Only the latest request is kept: raising again before Revit runs the handler replaces
        /// the arguments.
        /// </summary>
        public void Raise(Create3dView_Args args)
        {
            _Args = args;
            _Event.Raise();
        }

        public void Execute(UIApplication app)
        {
            var args = _Args;
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc.Document;
            var name = string.IsNullOrEmpty(args.Name) ? "Comment " + args.CommentID : args.Name;

            var view = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == name);
            using (var t = new Transaction(doc, "Calbedex comment view"))
            {
                t.Start();
                if (view == null)
                {
                    var viewType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .First(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    view = View3D.CreateIsometric(doc, viewType.Id);
                    view.Name = name;
                }
                view.SetOrientation(new ViewOrientation3D(args.ViewPoint, args.UpVector, args.Direction));
                // A reused view may still hide the elements of an earlier request.
                view.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                if (args.IsolationElements.Count > 0)
                    view.IsolateElementsTemporary(args.IsolationElements);
                t.Commit();
            }

            uidoc.ActiveView = view;
            uidoc.Selection.SetElementIds(args.SelectionElements);
        }

        public string GetName()
        {
            return "Calbedex comment view";
        }
    }
}
