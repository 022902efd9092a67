/*
 * Collects cylinder descriptions from solids for each element id, each as a string of start point,
 * end point and radius in metres. A solid is accepted as a seven-face T-shape or as a solid of
 * planar and equal-radius cylindrical faces. Any other solid stores null for the element, and that
 * null blocks every later addition for it. GetCylinderString joins an element's cylinders with
 * semicolons, or returns null when none are stored or the element was marked invalid.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System;

namespace RevitPlugin {
    public class CylinderExtract {
        /// <summary>
        /// Counts exceptions caught in TryAddCylinder; each such exception also marks the element
        /// invalid.
        /// </summary>
        public int ExceptionCount;

        /// <summary>
        /// Added after metre conversion and the Y,Z,X axis swap, so it is given in output
        /// coordinates and metres.
        /// </summary>
        private XYZ MeterOffset;

        public CylinderExtract(XYZ offset) {
            MeterOffset = offset ?? XYZ.Zero;
        }


        /// <summary>
        /// A stored null marks an element invalid; a missing key means nothing has been added yet.
        /// </summary>
        private Dictionary<int, List<string>> Cylinders = new Dictionary<int, List<string>>();

        public void TryAddCylinder(int elementID, Solid s, Transform t) {
            try {
                List<string> list;
                // An element marked invalid ignores further solids, so one rejected solid drops
                // all of that element's cylinders.
                if (Cylinders.TryGetValue(elementID, out list) && list == null) {
                    return;
                }

                var result = ExtractCylinders(s, t);

                if (result == null) {
                    InvalidateElementCylinders(elementID);
                    return;
                }
                // list is null here only when the key was missing, since a stored null already
                // returned above.
                if (list == null) {
                    Cylinders.Add(elementID, result);
                }
                else {
                    list.AddRange(result);
                }
            }
            catch{
                ExceptionCount++;
                InvalidateElementCylinders(elementID);
                return;
            }
        }
        /// <summary>
        /// The indexer works whether or not the key exists and replaces any collected cylinders.
        /// </summary>
        public void InvalidateElementCylinders(int elementID) {
            Cylinders[elementID] = null;
        }
        public string GetCylinderString(int elementID) {
            List<string> list;
            if (Cylinders.TryGetValue(elementID, out list) && list != null) {
                return string.Join(";", list);
            }
            return null;
        }

        private List<string> ExtractCylinders(Solid solid, Transform transform) {
            // Check if the solid is a T-shaped duct
            var cylinderT = GetTShapeCylinders(solid, transform);
            if (cylinderT != null) {
                return cylinderT;
            }

            return GetCylinderAttributeValue(solid, transform);
        }

        /// <summary>
        /// Requires exactly 4 cylindrical and 3 planar faces, and the four cylindrical faces must
        /// reduce to 2 distinct origins, giving two cylinder strings.
        /// </summary>
        private List<string> GetTShapeCylinders(Solid solid, Transform transform) {
            // Test if this is the case of a T-shape, then return a specific (center line length and radius)
            if (solid.Faces.Size != 7) {
                return null;
            }
            var cylinders = solid.Faces.OfType<CylindricalFace>().ToList();
            var planes = solid.Faces.OfType<PlanarFace>().ToList();
            if (cylinders.Count != 4 || planes.Count != 3) {
                return null;
            }
            var uniqueCylinders = new List<CylindricalFace>();
            foreach (var c in cylinders) {
                // Discard all duplicate cylinders that have the same origins
                if (uniqueCylinders.Any(other => c.Origin.IsAlmostEqualTo(other.Origin))) {
                    continue;
                }
                uniqueCylinders.Add(c);
            }

            if (uniqueCylinders.Count != 2) {
                return null;
            }
            return uniqueCylinders.Select(cyl => CylFaceToString(cyl, transform)).ToList();
        }

        /// <summary>
        /// Start and end are the V range of the face's UV bounding box, used as distances along the
        /// axis from the origin. The radius vector at angle 0 is transformed, so its length follows
        /// any scaling in t. Output swaps axes to Y, Z, X and uses invariant culture, as in "1.5 0
        /// 2 1.5 3 2 0.1".
        /// </summary>
        private string CylFaceToString(CylindricalFace c, Transform t) { 
            var bb = c.GetBoundingBox();
            var start = bb.Min[1];
            var end = bb.Max[1];
            var transformedStart = MathUtils.ToMeter(t.OfPoint(c.Origin + c.Axis * start));
            var transformedEnd = MathUtils.ToMeter(t.OfPoint(c.Origin + c.Axis * end));
            var transformedRadius = MathUtils.ToMeter(t.OfVector(c.get_Radius(0)).GetLength());

            XYZ newStart = (new XYZ(transformedStart.Y, transformedStart.Z, transformedStart.X)) + MeterOffset;
            XYZ newEnd = (new XYZ(transformedEnd.Y, transformedEnd.Z, transformedEnd.X)) + MeterOffset;

            return string.Join(" ", new[] {
                    newStart.X.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    newStart.Y.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    newStart.Z.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    newEnd.X.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    newEnd.Y.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    newEnd.Z.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    transformedRadius.ToString(System.Globalization.CultureInfo.InvariantCulture)});
        }
        

        /// <summary>
        /// Accepts only solids made of planar and cylindrical faces, with exactly two planar faces
        /// and every cylinder radius within 1e-5 metres of the first. Any other face type or any
        /// exception gives null. Cylindrical faces sharing an origin are written once.
        /// </summary>
        private List<string> GetCylinderAttributeValue(Solid solid, Transform transform) {
            var origins = new List<XYZ>();
            var radii = new List<double>();
            var cyls = new List<CylindricalFace>();
            try {
                foreach (Face face in solid.Faces) {
                    try {
                        if (face is PlanarFace) {
                            var plane = (face as PlanarFace);
                            origins.Add(MathUtils.ToMeter( transform.OfPoint(plane.Origin)));
                        } else if (face is CylindricalFace) {
                            cyls.Add(face as CylindricalFace);
                            radii.Add(MathUtils.ToMeter(transform.OfVector((face as CylindricalFace).get_Radius(0))).GetLength());
                        }
                        else {
                            return null;
                        }
                    }
                    catch (System.Exception) {
                        return null;
                    }
                }
            }
            catch (System.Exception) {
                return null;
            }

            if (origins.Count != 2 || origins[0] == origins[1]) {
                return null;
            }
            double threshold = 0.000010; // compare value

            // Aggregate compares each radius with the first; a solid with no cylindrical faces is
            // rejected.
            if (radii.Count == 0 || !radii.Aggregate(true, (acc, next) => acc && System.Math.Abs(radii[0] - next) < threshold)) {
                return null;
            }
            

            var uniqueCylinders = new List<CylindricalFace>();
            foreach (var c in cyls) {
                // Discard all duplicate cylinders that have the same origins
                if (uniqueCylinders.Any(other => c.Origin.IsAlmostEqualTo(other.Origin))) {
                    continue;
                }
                uniqueCylinders.Add(c);
            }            
           
            return uniqueCylinders.Select(cyl => CylFaceToString(cyl, transform)).ToList();
        }
    }
}
