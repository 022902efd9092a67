using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RevitPlugin
{
    /// <summary>
    /// Gives each exported element a compact model id (0, 1, 2, ... in the order the elements are
    /// first met), so the 3D file can tag its triangles with small numbers and the floor plan
    /// file can refer to the same elements.
    /// </summary>
    public class Element2ModelID
    {
        private readonly Dictionary<int, int> _ModelIDs = new Dictionary<int, int>();

        /// <summary>
        /// How many model ids were given out, ids being 0 to Count - 1.
        /// </summary>
        public int Count
        {
            get { return _ModelIDs.Count; }
        }

        /// <summary>
        /// The element's model id. An element seen for the first time gets the next free id when
        /// create is true, and -1 otherwise.
        /// </summary>
        public int ConvertToModelID(Element element, bool create)
        {
            int modelID;
            if (TryGetModelID(element, out modelID))
                return modelID;
            if (!create)
                return -1;

            modelID = _ModelIDs.Count;
            _ModelIDs.Add(element.Id.IntegerValue, modelID);
            return modelID;
        }

        /// <summary>
        /// False for an element that has no model id yet, such as one that was not exported in 3D.
        /// </summary>
        public bool TryGetModelID(Element element, out int modelID)
        {
            return _ModelIDs.TryGetValue(element.Id.IntegerValue, out modelID);
        }
    }
}
