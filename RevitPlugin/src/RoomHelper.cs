/*
 * Exports Revit rooms and gross building areas to an IRoomBuilder as 2D geometry with attributes
 * and parameters, and DbeRoomBuilder writes them into an XML document. ExportRooms picks the
 * spatial elements, either from the whole model or from one view plus the area plans on its level,
 * and hands them to CollectRooms or CollectGrossAreas. Those methods gather attributes and
 * parameters, then either triangulate the element's solid through GetTriangulation and
 * GetTriangles or trace its boundary through GetLineLoops and ExtendTesselations. Both paths
 * convert feet to meters, move Revit's Z into the second component, subtract the transform origin,
 * add the caller's offset and project onto the transform's two vectors to get U,V. The builder
 * keeps everything in memory, and Save must be called last to write the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Calbedex.Shared.Geometry2D;
using System.Xml;
using System.Xml.Linq;
using System.IO;
using System.Globalization;
using System.Text;
using Autodesk.Revit.DB.Architecture;

namespace RevitPlugin
{
    /// <summary>
    /// Static helpers do the Revit-side extraction, and the nested DbeRoomBuilder is one consumer
    /// of their results.
    /// </summary>
    public class RoomHelper
    {
        /// <summary>
        /// Appends each Room among spatialelements to the builder. Any other spatial element, such
        /// as an Area, fails the Room cast and is skipped silently. location is added to warning
        /// text so the user can tell which view produced the warning.
        /// </summary>
        private static void CollectRooms(Document doc, DbeDwgFile transform, XYZ vertexOffset, IRoomBuilder builder, string location,
            IEnumerable<Element> spatialelements)
        {
            // This loop collects rooms and room areas
            foreach (Element element in spatialelements)
            {
                Room room = element as Room;

                if (room != null)
                {
                    // The length conversion is applied twice because an area has two length
                    // dimensions.
                    double area = MathUtils.ToMeter(MathUtils.ToMeter(room.Area));
                    if (area == 0)
                        builder.AppendWarning2D("Redundant or unenclosed room: " + room.Name + location);
                    else
                    {

                        // Collect room attributes
                        List<AttributeX> atts = new List<AttributeX>();
                        atts.Add(new AttributeX("Name", room.Name));
                        atts.Add(new AttributeX("Number", room.Number));
                        // The area attribute is created by the builder, which chooses its number
                        // format; DbeRoomBuilder writes at most three decimals.
                        atts.Add(builder.CreateRoomAttribute("Area", area));
                        // Collect properties
                        List<PropertyX> properties = GetProperties(room, builder.ParameterFilter);

                        // Calculate triangles
                        switch (builder.RoomExportMode)
                        {
                            case ExportMode.TRIANGULATE:

                                // Calculate the 3D triangulation
                                double minelev, maxelev;
                                // Passing null as the view makes GetTriangulation use the spatial
                                // geometry calculator instead of view geometry.
                                List<TriangleX> triangles = GetTriangulation(doc, null, room, transform, vertexOffset, builder, out minelev, out maxelev);
                                // The Room itself is passed so the builder can read its phase and
                                // design option.
                                builder.AppendRoom(room, room.UniqueId, atts, properties, triangles, area, minelev, maxelev);
                                break;

                            case ExportMode.POLYLINE:

                                // Polyline mode sends the boundary loops in U,V in place of
                                // triangles and passes no elevations.
                                var lineloops = GetLineLoops(room, transform, vertexOffset);
                                builder.AppendRoom(room.UniqueId, atts, properties, lineloops, area);
                                break;

                            // Both ExportRooms overloads skip this call when the mode is SKIP, so
                            // this branch is reached only by a mode that has no case here.
                            default:
                                throw new NotImplementedException();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Works like CollectRooms but for Area elements. areaplan is passed down so the
        /// triangulation reads the geometry as it appears in that plan.
        /// </summary>
        private static void CollectGrossAreas(Document doc, IRoomBuilder builder, string location, DbeDwgFile transform, IEnumerable<Element> elements, ViewPlan areaplan, XYZ vertexOffset)
        {
            // This loop collects only gross areas
            foreach (Element element in elements)
            {
                Area area = element as Area;

                if (area != null)
                {
                    // Only zero versus non-zero matters here, so the value is compared in Revit's
                    // internal units.
                    if (area.Area == 0)
                    {
                        builder.AppendWarning2D("Redundant or unenclosed gross area: " + area.Name + location);
                    }
                    else
                    {

                        // Collect properties
                        List<PropertyX> properties = GetProperties(area, builder.ParameterFilter);

                        // Export
                        switch (builder.GrossAreaExportMode)
                        {
                            case ExportMode.TRIANGULATE:
                                // Calculate the 3D triangulation
                                double minelev, maxelev;
                                List<TriangleX> triangles = GetTriangulation(doc, areaplan, area, transform, vertexOffset, builder, out minelev, out maxelev);

                                Level level = area.Level;

                                // A missing level gives level id 0 and elevation 0. The builder
                                // maps the id to a permanent ID through its level table.
                                builder.AppendGrossArea( area.UniqueId, area.Name, level?.Id.IntegerValue ?? 0, level == null ? 0 : MathUtils.ToMeter(level.ProjectElevation), properties, triangles);
                                break;

                            case ExportMode.POLYLINE:

                                var lineloops = GetLineLoops(area, transform, vertexOffset);
                                builder.AppendGrossArea(area.UniqueId, properties, lineloops, area.Area);
                                break;

                            default:
                                throw new NotImplementedException();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Whole-model export: every spatial element in the document is considered for rooms, and
        /// every area plan for gross areas. The transform is built here instead of being supplied
        /// by the caller.
        /// </summary>
        public static void ExportRooms(Document doc, IRoomBuilder builder, XYZ offset = null)
        {
            // Collect basic building info
            builder.AppendBuilderAttribute("Origin", "Revit");

            // Calculate 2D/3D transformation
            var transform = new DbeDwgFile("", "", new BoundingBoxUV(), new XYZ(0, 0, 0), new XYZ(1, 0, 0), new XYZ(0, 0, -1), null);
            // A null offset means no shift. The offset is added to every vertex after the origin
            // is subtracted.
            var vertexOffset = offset ?? XYZ.Zero;

            // Collect all spatial elements
            if (builder.RoomExportMode != ExportMode.SKIP)
            {
                // The collector is not scoped to a view, so rooms on every level are exported.
                CollectRooms(doc, transform, vertexOffset, builder, "", new FilteredElementCollector(doc)
                    .OfClass(typeof(SpatialElement)));
            }

            // Collect gross areas
            if (builder.GrossAreaExportMode != ExportMode.SKIP)
            {
                // Areas are gathered one area plan at a time with a collector scoped to that
                // plan's view, and the plan is passed on for geometry extraction.
                foreach (var areaplan in DocumentHelper.GetViews<ViewPlan>(doc, ViewType.AreaPlan))
                {
                    var col = new FilteredElementCollector(doc, areaplan.Id);
                    var areas = col
                        .OfClass(typeof(SpatialElement))
                        .Where(a => a is Area)
                        .Where(a => (a as Area).Area > 0 && (a as Area).AreaScheme.IsGrossBuildingArea);
                    CollectGrossAreas(doc, builder, "", transform, areas, areaplan, vertexOffset);
                }
            }
        }

        /// <summary>
        /// View-scoped export: takes the rooms visible in view, and gross areas from area plans on
        /// the same generated level as view, using the caller's transform.
        /// </summary>
        public static void ExportRooms(Document doc, View view, DbeDwgFile transform, IRoomBuilder builder, XYZ offset = null)
        {
            builder.AppendBuilderAttribute("Origin", "Revit");
            // The view name is stored as a root attribute and is also appended to every warning
            // through location.
            builder.AppendBuilderAttribute("View", view.Name);

            var vertexOffset = offset ?? XYZ.Zero;

            // Collect all rooms
            if (builder.RoomExportMode != ExportMode.SKIP)
            {
                CollectRooms(doc, transform, vertexOffset, builder, " (View: " + view.Name + ")",
                       new FilteredElementCollector(doc, view.Id).OfClass(typeof(SpatialElement)));
            }

            // Collect gross areas
            if (builder.GrossAreaExportMode != ExportMode.SKIP)
            {
                // Plans are matched to the view by comparing the integer ids of their GenLevel.
                foreach (var areaplan in DocumentHelper.GetViews<ViewPlan>(doc, ViewType.AreaPlan).Where(p => p.GenLevel.Id.IntegerValue == view.GenLevel.Id.IntegerValue))
                {
                    // Only areas of a gross building scheme reach CollectGrossAreas, as in the
                    // whole-model export.
                    var areas = new FilteredElementCollector(doc, areaplan.Id).OfClass(typeof(SpatialElement))
                        .Where(a => a is Area && (a as Area).AreaScheme.IsGrossBuildingArea);
                    // Unlike the whole-model export, zero-area elements are not filtered here, so
                    // they reach CollectGrossAreas and produce a warning.
                    CollectGrossAreas(doc, builder, " (View: " + view.Name + ")", transform, areas, areaplan, vertexOffset);
                }
            }
        }

        /// <summary>
        /// Collect triangles from a solid, and record min and max elevation
        /// </summary>
        /// <param name="minElevation"></param>
        /// <param name="maxElevation"></param>
        private static void GetTriangles(Solid solid, DbeDwgFile transform, List<TriangleX> triangles, ref double minElevation, ref double maxElevation, bool flip, XYZ vertexOffset)
        {
            // Go over all faces
            foreach (var o in solid.Faces)
            {
                // Solid.Faces is not generically typed, so each entry is cast.
                Face face = (Face)o;

                // Triangulate the face
                var mesh = face.Triangulate();
                // A face whose Triangulate returns null contributes nothing.
                if (mesh != null)
                {
                    for (int i = 0; i < mesh.NumTriangles; i++)
                    {
                        // Get the triangle
                        MeshTriangle triangle = mesh.get_Triangle(i);
                        var p1 = triangle.get_Vertex(0);
                        XYZ p2, p3;
                        // With flip set, vertices 1 and 2 are swapped, which reverses the winding
                        // and negates the normal computed below. This changes only which triangles
                        // pass the floor test, because the stored vertices are read again in their
                        // original order.
                        if (flip)
                        {
                            p2 = triangle.get_Vertex(2);
                            p3 = triangle.get_Vertex(1);
                        }
                        else
                        {
                            p2 = triangle.get_Vertex(1);
                            p3 = triangle.get_Vertex(2);
                        }

                        // Record the elevation extends
                        minElevation = Math.Min(minElevation, Math.Min(p1.Z, Math.Min(p2.Z, p3.Z)));
                        // The extents cover every triangle of the solid, before the floor test, so
                        // maxElevation reaches the top of the element while only floor triangles
                        // are kept. The values are still in feet here.
                        maxElevation = Math.Max(maxElevation, Math.Max(p1.Z, Math.Max(p2.Z, p3.Z)));

                        // Only floor triangles belong in the floor mesh.
                        // Also takes care of degenerate triangles
                        var normal = (p2 - p1).CrossProduct(p3 - p1).Normalize();
                        // A unit normal with Z below -0.99 points downward within about 8 degrees
                        // of vertical.
                        if (normal.Z < -0.99)
                        {
                            TriangleX tri = new TriangleX();
                            // Vertices are read with get_Vertex(j) in their original order,
                            // whatever flip is.
                            for (int j = 0; j < 3; j++)
                            {
                                // Transform from Revit coordinates to mesh coordinates
                                XYZ pt1 = triangle.get_Vertex(j);
                                pt1 = MathUtils.ToMeter(pt1);
                                // Revit's up axis moves into the second component, matching the Y
                                // used for elevations in GetTriangulation. For example, (2, 3, 4)
                                // in meters becomes (3, 4, 2) before the origin is subtracted.
                                pt1 = new XYZ(pt1.Y, pt1.Z, pt1.X);
                                pt1 -= transform.Origin;
                                pt1 += vertexOffset;

                                // Assign to 2D representation
                                tri.Coords[j].U = transform.XVec.DotProduct(pt1);
                                tri.Coords[j].V = transform.YVec.DotProduct(pt1);
                            }

                            triangles.Add(tri);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the floor triangles of a room or area in U,V. Through the out values it also
        /// returns the element's lowest and highest points as elevations in the same frame as the
        /// vertices.
        /// </summary>
        private static List<TriangleX> GetTriangulation(Document doc, ViewPlan view2d, SpatialElement room, DbeDwgFile transform, XYZ vertexOffset, IRoomBuilder builder, out double minElevation, out double maxElevation)
        {

            // The extents start at single-precision extremes so the first triangle replaces them.
            // With no triangles they stay there, and DbeRoomBuilder.AppendRoom drops a result that
            // has no triangles.
            minElevation = Single.MaxValue;
            maxElevation = Single.MinValue;
            List<TriangleX> triangles = new List<TriangleX>();

            try
            {
                // A null view means the room path from CollectRooms, while gross areas always pass
                // their area plan.
                if (view2d == null)
                {
                    var calc = new SpatialElementGeometryCalculator(doc);
                    var results = calc.CalculateSpatialElementGeometry(room);
                    var solid = results.GetGeometry();
                    // Calculator output is triangulated without flip.
                    GetTriangles(solid, transform, triangles, ref minElevation, ref maxElevation, false, vertexOffset);
                }
                else
                {
                    // This method provides the correct room shape in transparent view, while the
                    // Calculator method doesn't. The Calculator method works in the 3D view.
                    Options opt = new Options();
                    opt.ComputeReferences = true;
                    // Non-visible objects are included so that solids Revit does not draw in this
                    // view are still returned.
                    opt.IncludeNonVisibleObjects = true;
                    opt.View = view2d;
                    GeometryElement geo = room.get_Geometry(opt);
                    foreach (var o in geo)
                    {
                        if (o is Solid)
                        {
                            Solid solid = o as Solid;
                            // View geometry is triangulated with flip set, which inverts the
                            // winding used by the floor test.
                            GetTriangles(solid, transform, triangles, ref minElevation, ref maxElevation, true, vertexOffset);
                        }
                    }
                }
                // Converts the extents to meters and applies the same Y shift as the vertices. For
                // example, a minimum of 10 ft with origin Y 0 and offset Y 1 gives 3.048 + 1 =
                // 4.048.
                minElevation = MathUtils.ToMeter(minElevation) - transform.Origin.Y + vertexOffset.Y;
                maxElevation = MathUtils.ToMeter(maxElevation) - transform.Origin.Y + vertexOffset.Y;
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // Discard argument exceptions, solid not enclosed
            }
            catch (Exception)
            {
                // Any other failure adds a warning naming the element, and whatever triangles were
                // gathered are returned. In both failure cases the extents are returned without
                // the meter conversion.
                builder.AppendWarning2D("Revit failed extracting geometry for " + room.Name);
            }
            return triangles;
        }

        /// <summary>
        /// Turns each boundary loop of a spatial element into one list of Revit points in feet.
        /// Consecutive segments are joined at the crossing of their end lines so that tessellated
        /// curves meet at corners. The closing point is not repeated.
        /// </summary>
        private static List<List<XYZ>> GetLineLoops(SpatialElement spatialElement)
        {
            SpatialElementBoundaryOptions spatialBoundOpt = new SpatialElementBoundaryOptions();
            spatialBoundOpt.StoreFreeBoundaryFaces = false;
            // GetBoundarySegments returns one list of segments per loop, meaning the outer
            // boundary and any inner ones.
            var boundarySegmentArrayArray = spatialElement.GetBoundarySegments(spatialBoundOpt);

            List<List<XYZ>> loops = new List<List<XYZ>>();
            foreach (IList<BoundarySegment> boundaries in boundarySegmentArrayArray)
            {
                // Loops with fewer than three segments are dropped and produce no list.
                if (boundaries.Count < 3)
                    continue;

                List<XYZ> pts = new List<XYZ>();
                // The walk starts with prev as the second-to-last segment and curr as the last, so
                // the first points added belong to the last segment. For segments A, B and C the
                // output order is C, A, B, each trimmed against its neighbours.
                var prev = GetCurve(boundaries[boundaries.Count - 2]).Tessellate();
                var curr = GetCurve(boundaries[boundaries.Count - 1]).Tessellate();

                for (int i = 0; i < boundaries.Count; i++)
                {
                    var next = GetCurve(boundaries[i]).Tessellate();
                    // A segment that tessellates to fewer than two points is skipped and never
                    // becomes curr.
                    if (next.Count < 2)
                        continue;

                    // Extend before adding to attempt to get true shape
                    ExtendTesselations(prev, curr, next, ExtrapolationMetod.LINEAR);

                    // Only bound curves advance the walk. For an unbound curve, curr keeps its
                    // points and is matched against the following segment instead.
                    if (GetCurve(boundaries[i]).IsBound)
                    {
                        // The last point of curr is left out because the next segment supplies it
                        // as its own first point.
                        for (int j = 0; j < curr.Count - 1; j++)
                        {
                            pts.Add(curr[j]);
                        }

                        prev = curr;
                        curr = next;
                    }
                }
                loops.Add(pts);
            }
            return loops;
        }

        /// <summary>
        /// Thin wrapper around BoundarySegment.GetCurve, used wherever a segment's curve is needed.
        /// </summary>
        private static Curve GetCurve(BoundarySegment segment)
        {
            return segment.GetCurve();
        }

        /// <summary>
        /// Projects the points from GetLineLoops with the same conversion as GetTriangles, giving
        /// one U,V list per loop.
        /// </summary>
        private static List<List<Double2>> GetLineLoops(SpatialElement spatialElement, DbeDwgFile transform, XYZ vertexOffset)
        {
            var loops = GetLineLoops(spatialElement);
            var lines = new List<List<Double2>>();
            foreach (var pts in loops)
            {
                List<Double2> list = new List<Double2>();
                foreach (var pt1 in pts)
                {
                    // Transform from Revit coordinates to mesh coordinates
                    XYZ p1 = MathUtils.ToMeter(pt1);
                    // Uses the same axis swap as GetTriangles, so polyline and triangle output
                    // share one frame.
                    p1 = new XYZ(p1.Y, p1.Z, p1.X);
                    p1 -= transform.Origin;
                    p1 += vertexOffset;

                    // Assign to 2D representation
                    var pu = transform.XVec.DotProduct(p1);
                    var pv = transform.YVec.DotProduct(p1);

                    list.Add(new Double2(pu, pv));
                }
                lines.Add(list);
            }
            return lines;
        }

        /// <summary>
        /// Returns one PropertyX per parameter name. Parameters are taken in ascending id order so
        /// the result is deterministic. A null parameterFilter keeps every parameter; otherwise
        /// only names that are keys of the filter are kept.
        /// </summary>
        private static List<PropertyX> GetProperties(Element e, Dictionary<string, object> parameterFilter)
        {
            List<PropertyX> lst = new List<PropertyX>();
            // The ?? guards against the ordering helper returning null.
            foreach (var para in e.Parameters.OrderParametersSet(p => p.Id.IntegerValue) ?? Enumerable.Empty<Parameter>())
            {
                if (para.Definition == null)
                    continue;
                var name = para.Definition.Name;
                if (parameterFilter != null && !parameterFilter.ContainsKey(name))
                    continue;

                if (para.HasValue)
                {
                    // Category is skipped even when it passes the filter.
                    if (name == "Category")
                        continue;

                    string value = DocumentHelper.GetParameterValue(para, e.Document);
                    // Parameters whose value the helper cannot turn into a string are left out.
                    if (value == null)
                        continue;

                    string measurementType = null;
                    // A failure while reading the display unit is swallowed and leaves
                    // measurementType null, and the property is still added.
                    try
                    {
                        if (DocumentHelper.ParameterHasDisplayUnitType(para))
                        {
                            measurementType = para.DisplayUnitType.ToString();
                        }
                    }
                    catch (Exception) { }

                    // Add new properties based on old properties if not already existing
                    if (lst.All(pa => pa.Name != name))
                        lst.Add(new PropertyX(name, value, measurementType, para.StorageType.ToString()));
                }
            }
            return lst;
        }

        /// <summary>
        /// Builds an in-memory XML document with a dbe root. Rooms become Room elements carrying
        /// attributes, a Triangles child and Property children, and gross areas become GrossArea
        /// elements. Nothing reaches disk until Save.
        /// </summary>
        public class DbeRoomBuilder : IRoomBuilder
        {
            XDocument xdoc = new XDocument();
            XElement xroot = new XElement("dbe");
            /// <summary>
            /// Counts only the Room elements actually written; rooms dropped by the filters or
            /// lacking triangles are not counted.
            /// </summary>
            public int Count;
            private string path;
            private string fileName;
            private string phasefilter;
            private string designOptionFilter;
            private byte[] guidsalt;
            /// <summary>
            /// Maps a level's integer element id to the permanent ID written on each GrossArea.
            /// </summary>
            Dictionary<int, string> LevelMappings;

            /// <summary>
            /// Both modes are fixed to TRIANGULATE, so with this builder the export routines call
            /// the triangle overloads.
            /// </summary>
            public ExportMode RoomExportMode => ExportMode.TRIANGULATE;
            public ExportMode GrossAreaExportMode => ExportMode.TRIANGULATE;
            public Dictionary<string, object> ParameterFilter
            {
                get
                {
                    // A null filter tells GetProperties to keep every parameter.
                    return null;
                }
            }

            /// <summary>
            /// Sum of the area values passed to AppendRoom for written rooms.
            /// </summary>
            public double AreaSum { get; set; }

            /// <summary>
            /// Warnings separated by newlines. The text starts empty and only grows.
            /// </summary>
            public string Warnings2D { get; private set; }

            /// <summary>
            /// Initialize XML document and add builder tag
            /// </summary>
            /// <param name="path"></param>
            /// <param name="fileName"></param>
            public DbeRoomBuilder(string path, string fileName, byte[] guidsalt, string phasefilter, Dictionary<int, string> levelMapping, string designoption)
            {
                this.designOptionFilter = designoption;
                this.guidsalt = guidsalt;
                this.path = path;
                this.fileName = fileName;
                this.phasefilter = phasefilter;
                this.LevelMappings = levelMapping;

                // The root is attached once here; elements added to xroot later appear under it in
                // the saved document.
                xdoc.Add(xroot);
                this.Warnings2D = "";
                Count = 0;
            }

            public void AppendBuilderAttribute(string key, string value)
            {
                // SetAttributeValue replaces any earlier value for the same key.
                xroot.SetAttributeValue(key, value);
            }

            public AttributeX CreateRoomAttribute(string key, double value)
            {
                // Uses invariant culture with up to three decimals and no trailing zeros: 12.3456
                // becomes "12.346" and 12.5 becomes "12.5".
                return new AttributeX(key, value.ToString("0.###", CultureInfo.InvariantCulture));
            }

            public void AppendRoom(string permanentID, List<AttributeX> attributes, List<PropertyX> properties, List<List<Double2>> triangles, double area)
            {
                throw new NotImplementedException();
            }

            public void AppendWarning2D(string text)
            {
                // Each warning ends with a newline, so a non-empty Warnings2D also ends with one.
                Warnings2D += text + "\n";
            }


            /// <summary>
            /// Writes one Room element unless the room has no triangles or fails the phase or
            /// design-option filter. Only written rooms raise Count and AreaSum.
            /// </summary>
            public void AppendRoom(Room room, string permanentID, List<AttributeX> attributes, List<PropertyX> properties, List<TriangleX> triangles, double area, double minElevation, double maxElevation)
            {
                if (triangles.Count == 0)
                    return;

                // We don't export rooms unless both conditions are met
                Autodesk.Revit.DB.DesignOption designOption = null;
                try
                {
                    // A null phasefilter turns the phase check off. Otherwise a room whose phase
                    // name differs is dropped, while a room with no phase set passes.
                    if (phasefilter != null)
                    {
                        var room_phase = room.get_Parameter(BuiltInParameter.ROOM_PHASE);
                        if (room_phase != null && room_phase.AsElementId() != ElementId.InvalidElementId)
                        {
                            var ph = room.Document.GetElement(room_phase.AsElementId()) as Phase;
                            if (ph != null && ph.Name != phasefilter)
                                return;
                        }
                    }
                    // The design option check runs only for rooms in a design option when a filter
                    // name is set. A room with an invalid option reference is dropped, and so is
                    // one whose option name differs from the filter.
                    if (room.DesignOption != null && designOptionFilter != null)
                    {
                        var refdesign = room.get_Parameter(BuiltInParameter.DESIGN_OPTION_METADATA_OPTION_REFERENCE);
                        if (refdesign != null && refdesign.AsElementId() == ElementId.InvalidElementId)
                            return;

                        designOption = room.Document.GetElement(refdesign.AsElementId()) as Autodesk.Revit.DB.DesignOption;
                        if (designOption != null && designOption.Name != designOptionFilter)
                            return;
                    }
                }
                catch (Exception) { }

                // Any exception thrown by the filtering above is swallowed, and the room is then
                // written as if it had passed.
                var xr = new XElement("Room");
                xr.SetAttributeValue("PermanentID", permanentID);
                // Elevations use "0.0##", which keeps at least one decimal: 3 becomes "3.0" and
                // 3.14159 becomes "3.142".
                xr.SetAttributeValue("MinElevation", minElevation.ToString("0.0##", MathUtils.nfi));
                xr.SetAttributeValue("MaxElevation", maxElevation.ToString("0.0##", MathUtils.nfi));
                foreach (var attrib in attributes)
                {
                    var name = attrib.Name;
                    var value = attrib.Value;
                    name = DocumentHelper.CatchChar(name);
                    value = DocumentHelper.CatchChar(value);
                    // Attribute names and values pass through CatchChar before being set. A
                    // repeated name overwrites the earlier value.
                    xr.SetAttributeValue(name, value);
                }

                var xtriangles = GenerateTrianglesXml(triangles);
                xr.Add(xtriangles);

                // Properties with null or empty values are not written, and Type is written only
                // when present.
                foreach (var prop in properties.Where(x => x.Value != null && x.Value.Length > 0))
                {
                    var xp = new XElement("Property");

                    var name = prop.Name;
                    name = DocumentHelper.CatchChar(name);
                    xp.SetAttributeValue("Name", name);

                    var value = prop.Value;
                    value = DocumentHelper.CatchChar(value);
                    xp.SetAttributeValue("Value", value);

                    if (prop.Type != null)
                    {
                        var type = prop.Type;
                        type = DocumentHelper.CatchChar(type);
                        xp.SetAttributeValue("Type", type);
                    }

                    xr.Add(xp);
                }
                xroot.Add(xr);
                AreaSum += area;
                Count++;
            }

            /// <summary>
            /// Flattens all triangles into one Coords attribute of "u,v" pairs separated by spaces,
            /// three pairs per triangle, with a trailing space. For example, one triangle at (0,0),
            /// (1.5,0), (0,2.25) gives "0,0 1.5,0 0,2.25 ".
            /// </summary>
            private XElement GenerateTrianglesXml(List<TriangleX> triangles)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var triangle in triangles)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        double u = triangle.Coords[j].U;
                        double v = triangle.Coords[j].V;
                        sb.Append(u.ToString("0.###", CultureInfo.InvariantCulture) + "," + v.ToString("0.###", CultureInfo.InvariantCulture) + " ");
                    }
                }

                var xtriangles = new XElement("Triangles");
                xtriangles.SetAttributeValue("Coords", sb.ToString());
                return xtriangles;
            }

            public void AppendGrossArea(string permanentID, List<PropertyX> parameters, List<List<Double2>> loops, double area)
            {
            }

            /// <summary>
            /// Writes a GrossArea element keyed by permanentID. levelElementID is looked up in the
            /// level table, and an id missing from the table gives an empty LevelPermanentID.
            /// </summary>
            public void AppendGrossArea(string permanentID, string name, int levelElementID, double elevation, List<PropertyX> parameters, List<TriangleX> triangles)
            {
                string levelPermanentID;
                // LevelMappings must be non-null here, since TryGetValue on a null dictionary
                // throws.
                if (!LevelMappings.TryGetValue(levelElementID, out levelPermanentID))
                    levelPermanentID = "";

                var xr = new XElement("GrossArea");
                xr.SetAttributeValue("PermanentID", permanentID);
                xr.SetAttributeValue("LevelPermanentID", levelPermanentID);
                xr.SetAttributeValue("Elevation", elevation.ToString("0.0##", MathUtils.nfi));
                xr.SetAttributeValue("Name", name);

                // With no triangles the element is built but never attached to the root, so the
                // area does not appear in the output.
                if (triangles.Count == 0)
                    return;

                var xtriangles = GenerateTrianglesXml(triangles);
                xr.Add(xtriangles);

                // Gross areas change neither Count nor AreaSum.
                xroot.Add(xr);
            }

            /// <summary>
            /// Writes the whole document to path combined with fileName, then returns the file name
            /// together with the room count. Calling it again writes the current state again.
            /// </summary>
            public DbeRoomFile Save()
            {
                // XDocument.Save overwrites an existing file at that path.
                xdoc.Save(Path.Combine(path, fileName));
                return new DbeRoomFile(fileName, Count);
            }
        }

        /// <summary>
        /// Catch invalid XML chars, and remove them
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string CatchChar(string str)
        {
            if (str == null)
                return null;
            // U+001F characters are removed first. XmlConvert.VerifyXmlChars then returns the
            // string unchanged if every remaining character is valid in XML, and throws
            // XmlException otherwise.
            str = str.Replace("\u001F", "");
            return XmlConvert.VerifyXmlChars(str);
        }

        /// <summary>
        /// LINEAR is the only member, and ExtendTesselations throws for any other value.
        /// </summary>
        enum ExtrapolationMetod
        {
            LINEAR,
        }

        /// <summary>
        /// Adjusts curr in place so it meets prev and next. Its first point moves to where the 2D
        /// line through prev's last two points crosses the line through curr's first two. Its last
        /// point moves to where curr's last two cross next's first two. Only X and Y take part, and
        /// each new point takes the Z of the preceding point.
        /// </summary>
        private static void ExtendTesselations(IList<XYZ> prev, IList<XYZ> curr, IList<XYZ> next, ExtrapolationMetod method)
        {
            if (method != ExtrapolationMetod.LINEAR)
                throw new NotImplementedException();

            // prev and curr each need at least two points; the caller checks the count of next.
            var p1 = prev[prev.Count - 2];
            var p2 = prev[prev.Count - 1];

            var p3 = curr[0];
            var p4 = curr[1];

            var res = Tools2D.LineLineIntersection(new Double2(p1.X, p1.Y), new Double2(p2.X, p2.Y), new Double2(p3.X, p3.Y), new Double2(p4.X, p4.Y));
            // With no intersection, prev's end point is inserted ahead of curr so the loop still
            // connects, and curr grows by one point.
            if (res == null)
            {
                curr.Insert(0, p2);
            }
            else
            {
                // For example, if prev ends along y = 0 and curr starts along x = 5, curr[0]
                // becomes (5, 0) with the Z of prev's second-to-last point.
                curr[0] = new XYZ(res.Value.X, res.Value.Y, p1.Z);
            }


            // These reads come after the insert above, so the end segment is taken from the
            // updated list.
            p1 = curr[curr.Count - 2];
            p2 = curr[curr.Count - 1];

            p3 = next[0];
            p4 = next[1];

            res = Tools2D.LineLineIntersection(new Double2(p1.X, p1.Y), new Double2(p2.X, p2.Y), new Double2(p3.X, p3.Y), new Double2(p4.X, p4.Y));
            // Without an intersection the end of curr is left unchanged.
            if (res == null)
                return;

            curr[curr.Count - 1] = new XYZ(res.Value.X, res.Value.Y, p1.Z);
        }

        /// <summary>
        /// Adds a Property child to parent for each parameter whose string value is non-empty and
        /// whose name is not in filter. Parameters not stored as strings give null from AsString
        /// and are skipped.
        /// </summary>
        void WriteParameters(Element element, XElement parent, params string[] filter)
        {
            foreach (Parameter param in element.Parameters)
            {
                string value = param.AsString() != null ? param.AsString() : "";
                if (value != "" && !filter.Contains(param.Definition.Name))
                {
                    XElement xparam = new XElement("Property");
                    xparam.SetAttributeValue("Name", param.Definition.Name);
                    xparam.SetAttributeValue("Value", value);
                    parent.Add(xparam);
                }
            }
        }
    }


}
