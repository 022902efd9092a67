using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitPlugin.ExternalEvents
{
    /// <summary>
    /// What a comment's 3D view shows: where the camera is and looks, which elements stay visible
    /// (none listed: all) and which are selected.
    /// </summary>
    public class Create3dView_Args
    {
        public int CommentID { get; set; }
        public string Name { get; set; }
        public XYZ ViewPoint { get; set; }
        public XYZ Direction { get; set; }
        public XYZ UpVector { get; set; }
        public List<ElementId> IsolationElements { get; set; }
        public List<ElementId> SelectionElements { get; set; }
    }
}
