/*
 * Exports the geometry and lights of a Revit document as a zip package holding an XML scene
 * (structure.xml) and binary data parts (data.b00, data.b01, ...). WriteFile sets the per-export
 * state. WriteElements then writes Light nodes, picks a material for each element and walks its
 * geometry through ReadGeometry, ReadSolid and ReadMesh, which append triangles into MeshNode
 * buckets chosen by LookupMesh from colour and material settings. Each bucket's vertices are
 * merged and re-indexed, and WriteGeometry adds a Shape whose coordinates and indices go into
 * BinWriters streams, referenced from the XML by offset, entry count and format.
 * EncodeStreamsForCompression then adds Stream nodes and delta-encodes integer streams in place,
 * ZipStreams packs everything, and DC3ExportContext builds the same buckets from Revit's
 * custom-export callbacks.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;
using System.Text;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Linq;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Mechanical;
using System.ComponentModel;

namespace RevitPlugin.DC3
{
    /// <summary>
    /// The instance fields below are overwritten at the start of each WriteFile call, so one
    /// instance holds the state of one export at a time.
    /// </summary>
    public class DC3Writer
    {
        #region DC3Exporter settings

        /// <summary>
        /// When true, WriteGeometry negates the second written coordinate of every vertex and swaps
        /// the last two indices of every triangle.
        /// </summary>
        private bool mirror = false;
        /// <summary>
        /// View whose category visibility IsGeometryCategoryHidden checks. It is dereferenced
        /// there, and any exception in that check makes the geometry count as hidden.
        /// </summary>
        private View export3DView = null;

        #endregion

        #region public interface

        public class OutputTooLargeException : Exception
        {
            public OutputTooLargeException() : base() { }
        }


        /// <summary>
        /// Fixed en-US number format so the transparency value is written with a '.' decimal
        /// separator whatever the machine's culture.
        /// </summary>
        public static System.Globalization.NumberFormatInfo nfi = new System.Globalization.CultureInfo("en-US", false).NumberFormat;

        /// <summary>
        /// When non-null, ReadMesh records one model ID per triangle and WriteGeometry writes a
        /// PolygonIds array. When null, both steps are skipped and the per-element lambda in
        /// WriteElements is never invoked.
        /// </summary>
        public Element2ModelID elementId2ModelId;
        /// <summary>
        /// Optional cylinder collector replaced on each WriteFile. ReadSolid offers it every solid
        /// that produced triangles, and ReadGeometry invalidates an element's cylinders when that
        /// element also has mesh or other non-curve, non-solid geometry.
        /// </summary>
        public CylinderExtract Cylinders;
        private string _Warnings = null;
        private HashSet<string> _FailedMaterials = null;

        /// <summary>
        /// Never returns null: a null backing field reads as an empty string. WriteFile resets it,
        /// and WriteGeometry appends one warning per failed material name.
        /// </summary>
        public string Warnings
        {
            get { if (_Warnings == null) _Warnings = ""; return _Warnings; }
            private set { _Warnings = value; }
        }

        /// <summary>
        /// Names of materials already warned about, so each name produces at most one warning per
        /// export. Setting it to null makes the next read start an empty set.
        /// </summary>
        private HashSet<string> FailedMaterials
        {
            get { if (_FailedMaterials == null) _FailedMaterials = new HashSet<string>(); return _FailedMaterials; }
            set { _FailedMaterials = value; }
        }

        /// <summary>
        /// Appends points to result with axes reordered to (Y, Z, X). With tolerance 0 every point
        /// is copied unchanged. Otherwise tolerance acts as cells per unit: each coordinate is
        /// multiplied by it and truncated toward zero, and only the first point landing in a cell
        /// is kept, snapped to that cell's corner. Example with tolerance 1: X=2.7, Y=0.4, Z=-1.6
        /// gives cell (0, -1, 2), which is added as (0, -1, 2). Any later point in the same cell is
        /// dropped, and because the map is shared, this holds across calls too.
        /// </summary>
        private void AddVertexExtents(List<XYZ> vertices, List<XYZ> result, float tolerance, HashSet<Int3> map)
        {
            if (tolerance == 0)
            {
                //no vertex filtering
                foreach (XYZ p in vertices)
                    result.Add(new XYZ(p.Y, p.Z, p.X));
            }
            else
            {
                foreach (XYZ p in vertices)
                {
                    Int3 gp = new Int3 { X = (int)(p.Y * tolerance), Y = (int)(p.Z * tolerance), Z = (int)(p.X * tolerance) };
                    if (map.Contains(gp)) continue;
                    map.Add(gp);
                    result.Add(new XYZ(gp.X / tolerance, gp.Y / tolerance, gp.Z / tolerance));
                }
            }
        }

        /// <summary>
        /// Returns the number of triangles written, counting two-sided back faces. transparentarea
        /// receives the summed area of triangles in buckets with a valid colour and nonzero alpha.
        /// offset is added to every vertex, and vertex extents are appended to VertexExtents when
        /// that list is given. The XML goes into an in-memory stream and the binary data into
        /// BinWriters, and both are written to dc3FileName only by ZipStreams at the end.
        /// </summary>
        public int WriteFile(Document document, string dc3FileName, bool mirrored, bool regenerateDoc, View currentView, out double transparentarea,
                            List<XYZ> VertexExtents = null, float VertexExtentsTolerance = 1, XYZ offset = null, CylinderExtract outCylinders = null)
        {
            // Clearing these backing fields makes the lazy getters start a fresh warning text and
            // an empty failed-material set for this export.
            Warnings = null;
            FailedMaterials = null;
            Cylinders = outCylinders;
            export3DView = currentView;

            TxtDump.WriteLine("  Extracting");
            if (regenerateDoc)
                document.Regenerate();

            mirror = mirrored;

            Options geomOption = document.Application.Create.NewGeometryOptions();

            if (geomOption != null)
            {
                // References are not needed for meshing. Non-visible objects are excluded, and a
                // given view limits geometry to what that view shows.
                geomOption.ComputeReferences = false;
                geomOption.IncludeNonVisibleObjects = false;
                if (currentView != null) geomOption.View = currentView;
            }

            XDocument xmlDoc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));

            XElement rootNode = new XElement("Scene");
            xmlDoc.Add(rootNode);

            int countfaces = 0;
            using (MemoryStream mem = new MemoryStream())
            {
                // The non-compact setup gives a single stream with hint None. Allocate copies that
                // hint into any overflow stream, so in this export EncodeStreamsForCompression
                // only adds Stream entries and delta-encodes nothing.
                using (BinWriters datas = new BinWriters(false))
                {
                    var startTime = DateTime.Now;
                    countfaces = WriteElements(
                        document,
                        xmlDoc,
                        geomOption,
                        rootNode,
                        datas,
                        currentView,
                        out transparentarea,
                        VertexExtents,
                        VertexExtentsTolerance,
                        offset
                    );

                    // This must come after WriteElements, because it appends Stream nodes for
                    // every writer and needs all data flushed. It must come before Save so those
                    // nodes reach structure.xml.
                    EncodeStreamsForCompression(rootNode, datas);
                    XmlTextWriter textWriter = new XmlTextWriter(mem, Encoding.ASCII);
                    xmlDoc.Save(textWriter);
                    textWriter.Flush();
                    TxtDump.WriteLine("  Zipping");
                    // ZipStreams rewinds mem itself, so the writer's final position does not
                    // matter here.
                    ZipStreams(datas, mem, dc3FileName);
                }
            }
            return countfaces;
        }

        #endregion

        #region extraction process

        /// <summary>
        /// Lighting fixtures, lighting devices and light sources are taken from the whole document,
        /// even when a view is given, and written as Light nodes first. Each non-type element in
        /// the collector then gets a parent material and is read into buckets. Afterwards, each
        /// non-empty bucket is compacted, measured for transparent area, named and written. Returns
        /// the total triangle count.
        /// </summary>
        private int WriteElements(Document document, XDocument xmlDoc, Options geomOption, XElement rootNode, BinWriters bws, View currentView, out double transparentarea, 
            List<XYZ> VertexExtents = null, float VertexExtentsTolerance = 1, XYZ offset = null)
        {
            // With a view, only elements visible in that view are collected. Without one, the
            // whole document is collected.
            var collector = currentView != null
                ? new FilteredElementCollector(document, currentView.Id)
                : new FilteredElementCollector(document);

            var materials = new List<MeshNode>();
            int nodeNumber = 0;

            var lights = new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_LightingFixtures)
                           .UnionWith(new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_LightingDevices)
                           .UnionWith(new FilteredElementCollector(document).OfCategory(BuiltInCategory.OST_LightingFixtureSource)));
            
            foreach (Element e in lights)
                WriteLightSource(rootNode, e);
            System.GC.Collect();
            
            // In a family document the transform is shifted so the family's origin becomes zero.
            Transform trf = Transform.Identity;
            if (document.IsFamilyDocument)
            {
                XYZ offs = new XYZ(0, 0, 0);

                var collectorrpln = new FilteredElementCollector(document).OfClass(typeof(ReferencePlane));

                // Only reference planes whose "Defines Origin" parameter is set contribute. Each
                // contributes its origin along its own normal axis. Example: a plane with normal
                // (1,0,0) through (3,5,0) adds (3,0,0), and one with normal (0,1,0) through
                // (0,2,0) adds (0,2,0). The offset is then (3,2,0) and the transform origin
                // becomes (-3,-2,0).
                foreach (Element e in collectorrpln)
                {
                    ReferencePlane rpln = e as ReferencePlane;

                    Parameter param = rpln.ParametersMap.Contains("Defines Origin") ? rpln.ParametersMap["Defines Origin"] : null;

                    if (param == null || param.AsInteger() == 0) continue;
 
                    XYZ rori = rpln.GetPlane().Origin;
                    XYZ rnor = rpln.GetPlane().Normal;
                    offs += new XYZ(rori.X * Math.Abs(rnor.X), rori.Y * Math.Abs(rnor.Y), rori.Z * Math.Abs(rnor.Z));
                }

                trf.Origin -= offs;
            }

            // Filters are read in reverse order for GetElementOverrideColor. With a null view,
            // GetFilters throws, and the empty list is kept.
            var viewFilters = new List<ParameterFilterElement>();
            try
            {
                viewFilters = GetViewFilters(currentView.GetFilters(), document, true);
            }
            catch
            { }

            // Map from MEP system type name to material, used by the first two lookup steps below.
            // It is null if building it failed, which both steps check.
            var systemMats = GetSystemMaterials(collector, document);

            foreach (Element e in collector.WhereElementIsNotElementType())
            {
                bool foundSystemMaterial = false;
                if (e == null) continue;
                // Elements in this category are written as lights and not as geometry.
                if (e.Category != null && e.Category.Name == "Light Source")
                {
                    WriteLightSource(rootNode, e);
                    continue;
                }
                
                GeometryElement geomElem = e.get_Geometry(geomOption);
                
                // Elements without visible geometry are skipped. In family documents, host objects
                // such as walls or floors are skipped too.
                if (geomElem == null || geomElem.Visibility != Visibility.Visible) continue;
                if (document.IsFamilyDocument && e is HostObject) continue;

                Material parentmaterial = null;
                OverrideColor col = Conversions.GetElementOverrideColor(document, currentView, viewFilters, e);

                // Any exception in these three lookup steps keeps whatever parentmaterial was
                // found so far, and the element is still read.
                try
                {
                    // lookup first material using "System Type" parameter
                    var sysMatId = e.ParametersMap.Contains("System Type") ? e.ParametersMap["System Type"]?.AsElementId() : null;
                    // Step one: the element's "System Type" names a type whose material comes from
                    // systemMats. A hit sets foundSystemMaterial, which makes ReadSolid prefer
                    // this material over face materials.
                    if (sysMatId != null)
                    {
                        var matfromId = document.GetElement(sysMatId)?.Name;
                        if (matfromId != null && systemMats != null && systemMats.ContainsKey(matfromId))
                        {
                            Material mat;
                            systemMats.TryGetValue(matfromId, out mat);
                            if (mat != null)
                            {
                                parentmaterial = mat;
                                foundSystemMaterial = true;
                            }
                        }
                    }

                    // Step two, for MEP family instances with connectors: the first token of
                    // "System Name", split on commas and spaces, must equal the first word of
                    // every connected system's name. Example: "SA 1, SA 2" gives "SA". Connectors
                    // in "SA 1" and "SA 3" match, and the material of the last one's type is kept.
                    // A connector in "RA 1" clears the result and stops. Connectors without a
                    // system are ignored.
                    if (parentmaterial == null)
                    {
                        // then check for "System Name" parameter
                        var inst = e as FamilyInstance;
                        var mepMod = inst?.MEPModel;

                        if (mepMod != null && systemMats != null)
                        {
                            var connManager = mepMod.ConnectorManager;
                            if (connManager != null && connManager.Connectors.Size > 0)
                            {
                                var iter = connManager.Connectors.ForwardIterator();
                                var systemName = e.ParametersMap.Contains("System Name") ? e.ParametersMap["System Name"]?.AsString()?.Split(',', ' ')[0].Trim() : null;

                                while (systemName != null && iter.MoveNext())
                                {
                                    var conn = iter.Current as Connector;
                                    if (conn?.MEPSystem?.GetTypeId() == null) continue;

                                    if (conn.MEPSystem.Name.Split(' ')[0] != systemName)
                                    {
                                        parentmaterial = null;
                                        foundSystemMaterial = false;
                                        break;
                                    }

                                    var matfromId = document.GetElement(conn.MEPSystem.GetTypeId()).Name;
                                    systemMats.TryGetValue(matfromId, out parentmaterial);
                                    foundSystemMaterial = true;
                                }
                            }
                        }
                    }

                    // Step three, used only when nothing was found yet: the element's own
                    // "Material" parameter.
                    if (parentmaterial == null)
                    {
                        // fallback check to generic "Material" parameter
                        var param = e.ParametersMap.Contains("Material") ? e.ParametersMap["Material"] : null;
                        if (param != null)
                        {
                            parentmaterial = document.GetElement(param.AsElementId()) as Material;
                        }
                    }
                }
                catch (Exception)
                { }

                // The model ID lambda is evaluated per triangle, and only when elementId2ModelId
                // is set.
                ReadGeometry(document, geomElem, e.Id.IntegerValue, () => { return elementId2ModelId.ConvertToModelID(e, true); }, materials, trf, e.Category, parentmaterial, foundSystemMaterial, col, 0);
            }
            
            int countFaces = 0;
            transparentarea = 0;
            // A single grid set for all buckets, so a vertex-extent cell already filled by one
            // bucket is not repeated by another.
            var vertexExtentsMap = new HashSet<Int3>();

            // The offset is reordered to (Z, X, Y) before being added. WriteGeometry writes points
            // as (Y, Z, X), so an offset (a, b, c) ends up applied as (a, b, c) in the written
            // axis order.
            var rotatedOffset = offset != null ? new XYZ(offset.Z, offset.X, offset.Y) : new XYZ();
            System.GC.Collect();
            foreach (var m in materials)
            {
                // Empty buckets write no Shape and use no node number.
                if (!m.Indices.Any()) continue;

                countFaces += m.Indices.Count / 3;

                // Vertices equal under XYZComparer are merged, and indices are rewritten to point
                // into a compacted list in order of first use. Example: indices [5, 2, 5] over
                // distinct points 5 and 2 become [0, 1, 0], with the new list [p5, p2].
                var newverts = new Dictionary<XYZ, int>(new XYZComparer());
                var vertices = new List<XYZ>();
                
                var v0 = XYZ.Zero;
                var v1 = XYZ.Zero;

                for (int i = 0; i < m.Indices.Count; i++)
                {
                    var oldIndex = m.Indices[i];
                    var v = m.Vertices[oldIndex] + rotatedOffset;

                    // Area is summed per index triple as half the length of (v1 - v0) × (v2 - v0).
                    // Example: (0,0,0), (1,0,0), (0,1,0) gives a cross product of (0,0,1) and an
                    // area of 0.5. The added offset does not change areas.
                    if (m.Color != Int4.Invalid && m.Color.A > 0)
                    {
                        if (i % 3 == 0) v0 = v;
                        else if (i % 3 == 1) v1 = v;
                        else if (i % 3 == 2) transparentarea += (v1 - v0).CrossProduct(v - v0).GetLength() * 0.5;
                    }

                    int index;
                    if (!newverts.TryGetValue(v, out index))
                    {
                        index = vertices.Count;
                        newverts.Add(v, index);
                        vertices.Add(v);
                    }
                    m.Indices[i] = index;
                }

                m.Vertices = vertices;

                // Buckets start with an empty name, so each written bucket gets node0, node1, ...
                // in list order.
                if (m.Name == "")
                {
                    m.Name = "node" + (nodeNumber++);
                }

                WriteGeometry(m, rootNode, bws);
                // Extents use the compacted, offset vertices of this bucket.
                if (VertexExtents != null)
                {
                    AddVertexExtents(vertices, VertexExtents, VertexExtentsTolerance, vertexExtentsMap);
                }
            }

            return countFaces;
        }


        /// <summary>
        /// Builds a map from MEP system type name to that type's material for every collected
        /// element with a "System Type" parameter. The first entry per name wins. A value is null
        /// when the type's material id does not resolve to a Material. Any exception discards the
        /// whole map and returns null.
        /// </summary>
        private Dictionary<string, Material> GetSystemMaterials(FilteredElementCollector collector, Document document)
        {
            try
            {
                Dictionary<string, Material> results = new Dictionary<string, Material>();

                foreach (var system in collector.WhereElementIsNotElementType()
                    .Where(e => e.ParametersMap.Contains("System Type"))
                    .Select(e => e.ParametersMap["System Type"]?.AsElementId())
                    .Where(k => k != null)
                    .Select(k => document.GetElement(k) as MEPSystemType))
                {
                    if (system == null || results.ContainsKey(system.Name)) continue;

                    results[system.Name] = document.GetElement(system.MaterialId) as Material;
                }

                return results;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Resolves the ids to elements and keeps only parameter filters, optionally reversing
        /// their order.
        /// </summary>
        private static List<ParameterFilterElement> GetViewFilters(ICollection<ElementId> elementIds, Document doc, bool reverse = false)
        {
            var result = elementIds.Select(doc.GetElement).OfType<ParameterFilterElement>().ToList();
            if (reverse) result.Reverse();
            return result;
        }

        /// <summary>
        /// Appends a Revit mesh's triangles to a bucket's lists and returns how many triangles were
        /// added, counting back faces. twoSided only takes effect when the setting allows it, and
        /// each back face repeats its triangle's vertices in order 0, 2, 1. One model ID is added
        /// per triangle, so PolygonIds stays aligned with Indices / 3.
        /// </summary>
        private int ReadMesh(Mesh mesh, Func<int> getModelID, List<XYZ> vertices, List<int> indices, List<int> geometryIds, Transform transform, bool twoSided)
        {
            twoSided = twoSided & Settings.Instance.AllowTwoSidedPolygons;
            int count = 0;
            if (mesh != null)
            {
                // With more vertices than triangle corners, each triangle copies its own three
                // corners, so unused mesh vertices are never copied.
                if (mesh.NumTriangles * 3 < mesh.Vertices.Count)
                {
                    for (int j = 0; j < mesh.NumTriangles; j++)
                    {
                        MeshTriangle triangle = mesh.get_Triangle(j);
                        for (int t = 0; t < 3; t++)
                        {
                            XYZ vert = triangle.get_Vertex(t);
                            indices.Add(vertices.Count);
                            vertices.Add(MathUtils.ToMeter(transform.OfPoint(vert)));
                        }

                        if (elementId2ModelId != null) geometryIds.Add(getModelID());
                        count++;

                        if (twoSided)
                        {
                            indices.Add(vertices.Count - 3);
                            indices.Add(vertices.Count - 1);
                            indices.Add(vertices.Count - 2);

                            if (elementId2ModelId != null) geometryIds.Add(getModelID());
                            count++;
                        }
                    }
                }
                else
                {
                    // Otherwise vertices are shared, and indices are shifted by the bucket's
                    // current vertex count before the mesh's vertices are appended. Example: a
                    // bucket holding 10 vertices and a 4-vertex mesh gets indices offset by 10 and
                    // new vertices 10 to 13. Appending the vertices first would shift the indices
                    // wrongly.
                    for (int j = 0; j < mesh.NumTriangles; j++)
                    {
                        MeshTriangle triangle = mesh.get_Triangle(j);
                        for (int t = 0; t < 3; t++)
                        {
                            indices.Add((int)(triangle.get_Index(t)) + vertices.Count);
                        }

                        if(elementId2ModelId != null) geometryIds.Add(getModelID());
                        count++;

                        if (twoSided)
                        {
                            indices.Add((int)(triangle.get_Index(0)) + vertices.Count);
                            indices.Add((int)(triangle.get_Index(2)) + vertices.Count);
                            indices.Add((int)(triangle.get_Index(1)) + vertices.Count);

                            if (elementId2ModelId != null) geometryIds.Add(getModelID());
                            count++;
                        }
                    }
                    foreach (XYZ vert in mesh.Vertices)
                    {
                        vertices.Add(MathUtils.ToMeter(transform.OfPoint(vert)));
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Geometry counts as hidden only when its graphics style category allows visibility
        /// control in export3DView and is hidden there. A missing style or category counts as
        /// visible. Any exception counts as hidden, so the caller skips that geometry.
        /// </summary>
        public bool IsGeometryCategoryHidden(Document document, GeometryObject geomObject)
        {
            try
            {
                var elementid = geomObject?.GraphicsStyleId;

                if (elementid == null || elementid == ElementId.InvalidElementId) return false;

                var graphicStyle = document.GetElement(elementid) as GraphicsStyle;

                if (graphicStyle?.GraphicsStyleCategory == null ||
                    graphicStyle.GraphicsStyleCategory.Id == ElementId.InvalidElementId)
                    return false;

                return graphicStyle.GraphicsStyleCategory.get_AllowsVisibilityControl(export3DView) &
                        export3DView.GetCategoryHidden(graphicStyle.GraphicsStyleCategory.Id);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Meshes each face of a visible solid into the bucket for its material and colour. The
        /// face's own material is used unless there is none or the parent is a system material, in
        /// which case the parent material is used. triangulationQuality is passed to
        /// Face.Triangulate, and a face that fails is skipped alone. The solid is offered to
        /// Cylinders only when at least one triangle was produced.
        /// </summary>
        private int ReadSolid(Document doc, Solid geomSolid, int elementID, Func<int> GetModelID, List<MeshNode> meshes, Transform transform, Category category, Material parentmaterial, bool isSystemMat, OverrideColor overrideColor, float triangulationQuality)
        {
            int count = 0;
            try
            {
                if (IsGeometryCategoryHidden(doc, geomSolid))
                    return 0;
                foreach (Face geomFace in geomSolid.Faces)
                {
                    try
                    {
                        var material = Conversions.GetFaceMaterial(doc, geomFace);
                        var mat = material == null || isSystemMat ? parentmaterial : material;
                        Mesh mesh = geomFace.Triangulate(triangulationQuality);
                        if (mesh != null)
                        {
                            var node = LookupMesh(meshes, mat, overrideColor);
                            count += ReadMesh(mesh, GetModelID, node.Vertices, node.Indices, node.PolygonIds, transform, geomFace.IsTwoSided);
                        }
                    }
                    catch (Exception)
                    {
                        // if something goes rotten while reading this geometry, just skip it...
                    }
                }
            }
            catch (Exception) { }

            if (count > 0)
                Cylinders?.TryAddCylinder(
                    elementID,
                    geomSolid,
                    transform
                );

            return count;
        }
        /// <summary>
        /// Recursively reads a geometry element and returns the triangles added. The base material
        /// falls back from the element's own material, to the parent material, to the category
        /// material. For each object, its mesh material, if any, is preferred, then its graphics
        /// style category's material, then the base material. Its graphics style category, if
        /// present, replaces the inherited category for nested reads.
        /// </summary>
        private int ReadGeometry(Document document, GeometryElement geomElem, int elementID, Func<int> GetModelID, List<MeshNode> meshes, Transform transform, Category category, Material parentmaterial, bool isSystemMat, OverrideColor overrideColor, int depth = 0)
        {
            if (geomElem == null)
                return 0;
            int count = 0;

            var geomMaterial = geomElem.MaterialElement;
            if (geomMaterial == null)
            {
                geomMaterial = parentmaterial;
            }
            if (geomMaterial == null && category != null)
            {
                geomMaterial = category.Material;
            }

            foreach (GeometryObject geomObject in geomElem)
            {
                if (IsGeometryCategoryHidden(document, geomObject))
                    continue;

                var graphicStyle = document.GetElement(geomObject.GraphicsStyleId) as GraphicsStyle;
                Material graphicMat = null;
                Category cat = null;

                {
                    var mesh = geomObject as Mesh;
                    if (mesh is Mesh)
                    {
                        graphicMat = Conversions.GetMeshMaterial(document, mesh);
                    }
                }
                if (graphicMat == null)
                {
                    var gsCategory = graphicStyle?.GraphicsStyleCategory;

                    if (gsCategory != null)
                    {
                        cat = gsCategory;

                        if (gsCategory.Material != null)
                        {
                            graphicMat = gsCategory.Material;
                        }
                    }
                }

                if (graphicMat == null)
                {
                    graphicMat = geomMaterial;
                }

                if (cat == null)
                {
                    cat = category;
                }

                // Visibility is checked only after the material choice, but skipped objects add
                // nothing.
                if (geomObject.Visibility != Visibility.Visible)
                    continue;

                if (geomObject is GeometryInstance)
                {
                    GeometryInstance geomInstance = geomObject as GeometryInstance;
                    Transform it = Transform.Identity;
                    Transform tr = transform;
                    // For small transforms the instance geometry is fetched at 0.04 scale and the
                    // outer transform is scaled by 25, which cancels out (0.04 × 25 = 1). If the
                    // unscaled geometry's box is under ten times the scaled one, the unscaled
                    // geometry is used and the transform is scaled back by 0.04. Without that
                    // prescaling the geometry is kept as fetched.
                    if (transform.Scale < 20)
                    {
                        it = it.ScaleBasis(0.04);
                        tr = tr.ScaleBasis(25);
                    }
                    try
                    {
                        var instanceGeometryElement = geomInstance.GetInstanceGeometry(it);
                        if (instanceGeometryElement != null)
                        {
                            var bb = instanceGeometryElement.GetBoundingBox();
                            double bblen = (bb.Max - bb.Min).GetLength();
                            // Example: a scaled box diagonal of 2 with an unscaled diagonal of 15
                            // switches to the unscaled geometry (20 > 15). An unscaled diagonal of
                            // 50 keeps the scaled copy and its 25× transform.
                            if (transform.Scale < 20 && bblen > 0.03 && bblen < 10000000)
                            {
                                var gi0 = geomInstance.GetInstanceGeometry(Transform.Identity);
                                if (gi0 != null)
                                {
                                    var bb0 = gi0.GetBoundingBox();
                                    double bblen0 = (bb0.Max - bb0.Min).GetLength();
                                    if (bblen * 10 > bblen0)
                                    {
                                        instanceGeometryElement = gi0;
                                        tr = tr.ScaleBasis(0.04);
                                    }
                                }
                            }
                        }
                        count += ReadGeometry(document, instanceGeometryElement, elementID, GetModelID, meshes, tr, cat, graphicMat, isSystemMat, overrideColor, depth + 1);
                    }
                    catch (Autodesk.Revit.Exceptions.InternalException)
                    {
                        continue;
                    }
                    continue;
                }
                if (geomObject is Solid)
                {
                    // Finer triangulation (0.4) is used under large transforms. Example: solids
                    // inside a prescaled instance see a transform scaled by 25 and get 0.4, while
                    // unscaled ones get 0.3.
                    if (transform.Scale > 10)
                    {
                        count += ReadSolid(document, geomObject as Solid, elementID, GetModelID, meshes, transform, cat, graphicMat, isSystemMat, overrideColor, .4f);
                    }
                    else
                    {
                        count += ReadSolid(document, geomObject as Solid, elementID, GetModelID, meshes, transform, cat, graphicMat, isSystemMat, overrideColor, .3f);
                    }
                    continue;
                }
                else if (geomObject is Mesh)
                {
                    // Mesh geometry invalidates the element's cylinders.
                    Cylinders?.InvalidateElementCylinders(elementID);

                    // With no material found, the Mesh's non-public InternalMaterialElement
                    // property is read by reflection. Failure leaves the material null.
                    if (graphicMat == null)
                    {
                        try
                        {
                            var prop = geomObject.GetType().GetProperty("InternalMaterialElement", BindingFlags.Instance | BindingFlags.NonPublic);
                            if (prop != null)
                            {
                                graphicMat = prop.GetValue(geomObject, null) as Material;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }

                    var node = LookupMesh(meshes, graphicMat, overrideColor);
                    
                    // Meshes are always passed as two-sided, subject to the setting checked in
                    // ReadMesh.
                    count += ReadMesh(geomObject as Mesh, GetModelID, node.Vertices, node.Indices, node.PolygonIds, transform, true);
                }
                else if (geomObject is Curve) { continue; }
                else
                {
                    // Geometry that is neither instance, solid, mesh nor curve invalidates the
                    // element's cylinders and adds nothing.
                    Cylinders?.InvalidateElementCylinders(elementID);

                    continue;
                }
            }
            return count;
        }

        /// <summary>
        /// Adds a Light node of type "Point", positioned at the element's location when that is a
        /// point. Each parameter becomes a Property with its name, its string value (or "" when
        /// none) and its value string. A null value string removes that attribute under
        /// XElement.SetAttributeValue.
        /// </summary>
        private void WriteLightSource(XElement parentNode, Element e)
        {
            XElement spotLight = new XElement("Light");
            parentNode.Add(spotLight);
            {
                LocationPoint p = e.Location as LocationPoint;
                if (p != null)
                {
                    spotLight.SetAttributeValue("position", MathUtils.GetPointMeters(p.Point));
                }
            }
            foreach (Parameter param in e.Parameters)
            {
                string value = (param.AsString() != null) ? param.AsString() : "";
                string valueStr = param.AsValueString();
                string name = param.Definition.Name;
                XElement prop = new XElement("Property");
                prop.SetAttributeValue("Name", name);
                prop.SetAttributeValue("Value", value);
                prop.SetAttributeValue("AsValueString", valueStr);
                spotLight.Add(prop);
            }
            spotLight.SetAttributeValue("type", "Point");
        }

        #endregion

        #region mesh collector

        /// <summary>
        /// Colour with R, G, B and A, where WriteGeometry treats A as a transparency percentage.
        /// Invalid (all -1) marks a bucket with no colour, which gets no Material node and no
        /// transparent area.
        /// </summary>
        public struct Int4
        {
            public int R, G, B, A;
            public Int4(int r, int g, int b, int t) { R = r; G = g; B = b; A = t; }

            public static bool operator ==(Int4 c0, Int4 c1) { return c0.R == c1.R && c0.G == c1.G && c0.B == c1.B && c0.A == c1.A; }
            public static bool operator !=(Int4 c0, Int4 c1) { return c0.R != c1.R || c0.G != c1.G || c0.B != c1.B || c0.A != c1.A; }
            public override string ToString() { return string.Format("({0},{1},{2},{3})", R, G, B, A); }
            public static readonly Int4 Invalid = new Int4(-1, -1, -1, -1);
        }

        /// <summary>
        /// Integer grid cell used as a key in AddVertexExtents.
        /// </summary>
        private struct Int3
        {
            public int X, Y, Z;
        }

        /// <summary>
        /// Data type a stream holds. EncodeStreamsForCompression delta-encodes Int16 and Int32
        /// streams and additionally de-interleaves Int16x4 ones. None streams are left as written.
        /// </summary>
        public enum EncoderHint
        {
            None = 0,
            Int16 = 1,
            Int32 = 2,
            Int16x4 = 3,
        }

        public class XYZComparer : EqualityComparer<XYZ>
        {
            /// <summary>
            /// The hash uses exact coordinates while Equals uses IsAlmostEqualTo, so only points
            /// whose exact hashes collide are compared for near-equality.
            /// </summary>
            public override int GetHashCode(XYZ a)
            {
                return a.X.GetHashCode() ^ a.Y.GetHashCode() ^ a.Z.GetHashCode();
            }

            public override bool Equals(XYZ a, XYZ b)
            {
                return a.IsAlmostEqualTo(b);
            }
        }

        public class BinWriter
        {
            public System.IO.BinaryWriter BW;
            public EncoderHint Hint;
            /// <summary>
            /// Positions and lengths are narrowed to int, which Allocate keeps within range by
            /// starting a new stream near 700,000,000 bytes.
            /// </summary>
            public int Position { get { return (int)BW.BaseStream.Position; } }
            public int Length { get { return (int)BW.BaseStream.Length; } }
            public void Close() { BW.Close(); BW.Dispose(); }
        }

        public class BinWriters : IDisposable
        {
            public BinWriter this[int idx] { get { return Writers[idx]; } }

            public void Dispose()
            {
                foreach (var w in Writers)
                    w.Close();
                Writers.Clear();
            }

            public List<BinWriter> Writers = new List<BinWriter>();

            /// <summary>
            /// The compact setup creates one stream each for Int16, Int32 and Int16x4 data.
            /// Otherwise there is one general stream with hint None.
            /// </summary>
            public BinWriters(bool compactmodesetup)
            {
                if (compactmodesetup)
                {
                    Writers.Add(new BinWriter() { Hint = EncoderHint.Int16, BW = new System.IO.BinaryWriter(new MemoryStream()) });
                    Writers.Add(new BinWriter() { Hint = EncoderHint.Int32, BW = new System.IO.BinaryWriter(new MemoryStream()) });
                    Writers.Add(new BinWriter() { Hint = EncoderHint.Int16x4, BW = new System.IO.BinaryWriter(new MemoryStream()) });
                }
                else
                    Writers.Add(new BinWriter() { BW = new System.IO.BinaryWriter(new MemoryStream()) });
            }

            /// <summary>
            /// Returns the last writer with the requested hint, else the last None writer, else the
            /// last writer. Taking the last one means writes go to the newest overflow stream of
            /// that type.
            /// </summary>
            public int Lookup(EncoderHint datatype)
            {
                for (int i = Writers.Count - 1; i >= 0; i--)
                    if (Writers[i].Hint == datatype)
                        return i;
                for (int i = Writers.Count - 1; i >= 0; i--)
                    if (Writers[i].Hint == EncoderHint.None)
                        return i;
                return Writers.Count - 1;
            }

            /// <summary>
            /// Returns the writer index for the next bytesize bytes. If they would push the chosen
            /// stream past 700,000,000 bytes, a new stream with the same hint is appended and used
            /// instead. Example: at 699,999,000 bytes, a request for 2,000 opens a new stream, and
            /// Lookup never returns the full one again.
            /// </summary>
            public int Allocate(int bytesize, EncoderHint datatype)
            {
                var idx = Lookup(datatype);
                if (Writers[idx].Length + bytesize > 700000000)
                {
                    Writers.Add(new BinWriter { BW = new System.IO.BinaryWriter(new MemoryStream()), Hint = Writers[idx].Hint });
                    return Writers.Count - 1;
                }
                return idx;
            }
        }

        /// <summary>
        /// Overlapping array references at offset 0 let one byte buffer be read and written as
        /// shorts or ints in place, without copying.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 2)]
        private class MixBuffer
        {
            [FieldOffset(0)] public byte[] Bytes;
            [FieldOffset(0)] public short[] Shorts;
            [FieldOffset(0)] public int[] Ints;
        }

        /// <summary>
        /// Records in the XML where the next data will land: the current position in stream bwidx,
        /// written as "position" for stream 0 or "index:position" otherwise, plus the entry count
        /// and format. It must be called before the data is written.
        /// </summary>
        private static void WriteBinLink(XElement xe, BinWriters bws, int entries, string format, int bwidx = 0)
        {
            long position = bws[bwidx].Position;

            // grow prediectively
            const int maxlen = 700000000;
            // Past 700,000,000 bytes, capacity is raised to 110% of the length plus 12 bytes per
            // entry, capped just under Int32.MaxValue. Example: length 720,000,000 with 1,000,000
            // entries gives 805,200,000.
            if (position > maxlen && bws[bwidx].BW.BaseStream is MemoryStream)
            {
                MemoryStream ms = bws[bwidx].BW.BaseStream as MemoryStream;
                if (ms.Length + 12 * entries > ms.Capacity)
                {
                    var newcap = Math.Max(ms.Capacity, (int)Math.Min(Int32.MaxValue - 56, (ms.Length + 12 * entries) * 11 / 10));
                    ms.Capacity = newcap;
                }
            }

            if (bwidx > 0)
                xe.SetAttributeValue("offset", bwidx.ToString() + ":" + position.ToString());
            else
                xe.SetAttributeValue("offset", position.ToString());
            xe.SetAttributeValue("entries", entries.ToString());
            xe.SetAttributeValue("format", format);
        }

        /// <summary>
        /// Writes integers as 16- or 32-bit, signed or unsigned, with a format such as "1i16".
        /// Values are narrowed without checks, so callers pass shortindices only when every value
        /// fits. skipforth drops every fourth element (positions 3, 7, ...). Example: 8 elements
        /// write 6.
        /// </summary>
        private static void WriteIntArray(XElement xe, BinWriters bws, bool shortindices, List<int> array, bool skipforth, bool unsigned)
        {
            string fmt = "1" + (unsigned ? "u" : "i") + (shortindices ? "16" : "32");

            int count = skipforth ? array.Count / 4 * 3 : array.Count;
            var idx = bws.Allocate(shortindices ? count * 2 : count * 4, shortindices ? EncoderHint.Int16 : EncoderHint.Int32);

            WriteBinLink(xe, bws, count, fmt, idx);
            for (int i = 0; i < array.Count; i++)
            {
                if (skipforth && (i & 3) == 3) continue;

                if (unsigned)
                {
                    if (shortindices)
                        bws[idx].BW.Write((ushort)array[i]);
                    else
                        bws[idx].BW.Write((uint)array[i]);
                }
                else
                {
                    if (shortindices)
                        bws[idx].BW.Write((short)array[i]);
                    else
                        bws[idx].BW.Write(array[i]);
                }
            }
        }

        /// <summary>
        /// Adds one Stream node per writer, named data.bNN to match the part names in ZipStreams,
        /// and rewrites Int16, Int16x4 and Int32 buffers in place. It must run once, after all data
        /// is written.
        /// </summary>
        private static void EncodeStreamsForCompression(XElement xe, BinWriters bws)
        {
            for (int i = 0; i < bws.Writers.Count; i++)
            {
                XElement streamNode = new XElement("Stream");
                streamNode.SetAttributeValue("file", "data.b" + i.ToString("00"));

                bws[i].BW.Flush();

                if (bws[i].Hint == EncoderHint.Int16 || bws[i].Hint == EncoderHint.Int16x4)
                {
                    int ents = bws[i].Length / 2;
                    var buffer = new MixBuffer { Bytes = (bws[i].BW.BaseStream as MemoryStream).GetBuffer() };
                    var data = buffer.Shorts;
                    // Int16x4 data is split into four planes. Example: [a0 b0 c0 d0 a1 b1 c1 d1]
                    // becomes [a0 a1 b0 b1 c0 c1 d0 d1].
                    if (bws[i].Hint == EncoderHint.Int16x4)
                    {
                        streamNode.SetAttributeValue("interleave16x4", "true");
                        var tmp = new short[ents];
                        Buffer.BlockCopy(data, 0, tmp, 0, ents * 2);
                        for (int j = 0; j < ents; j += 4)
                        {
                            data[j / 4 + 0] = tmp[j + 0];
                            data[j / 4 + ents / 4] = tmp[j + 1];
                            data[j / 4 + ents / 4 * 2] = tmp[j + 2];
                            data[j / 4 + ents / 4 * 3] = tmp[j + 3];
                        }
                    }

                    // Each value becomes its difference from the previous one, working backwards
                    // so every subtraction uses an original value. Example: [5, 7, 10] becomes [5,
                    // 2, 3]. Overflow wraps under unchecked arithmetic.
                    streamNode.SetAttributeValue("delta16", "true");
                    for (int j = ents - 1; j > 0; j--)
                        data[j] -= data[j - 1];
                }
                else if (bws[i].Hint == EncoderHint.Int32)
                {
                    int ents = bws[i].Length / 4;

                    var buffer = new MixBuffer { Bytes = (bws[i].BW.BaseStream as MemoryStream).GetBuffer() };
                    var data = buffer.Ints;

                    streamNode.SetAttributeValue("delta32", "true");
                    for (int j = ents - 1; j > 0; j--)
                        data[j] -= data[j - 1];
                }

                xe.Add(streamNode);
            }
        }

        /// <summary>
        /// Flushes every writer and passes the backing streams in writer order, so writer i becomes
        /// part data.bNN with the same index.
        /// </summary>
        public static void ZipStreams(BinWriters datas, MemoryStream structure, string filename)
        {
            foreach (var bw in datas.Writers)
                bw.BW.Flush();
            ZipStreams(datas.Writers.Select(x => x.BW.BaseStream as MemoryStream).ToArray(), structure, filename);
        }

        /// <summary>
        /// Creates the zip package, overwriting any existing file, with structure.xml first and
        /// then each data stream, rewinding every stream before copying. On failure, it throws a
        /// new exception carrying the structure length, each data stream length and the last 350
        /// characters of the stack trace.
        /// </summary>
        public static void ZipStreams(MemoryStream[] datas, MemoryStream structure, string filename)
        {
            structure.Seek(0, SeekOrigin.Begin);
            try
            {
                var z = Package.Open(filename, FileMode.Create) as ZipPackage;
                PackagePart prt = z.CreatePart(new Uri("/structure.xml", UriKind.Relative), "text/xml", CompressionOption.Normal);
                ZipHelper.CopyStream(structure, prt.GetStream());

                for (int i = 0; i < datas.Length; i++)
                {
                    datas[i].Seek(0, SeekOrigin.Begin);
                    PackagePart prt2 = z.CreatePart(new Uri("/data.b" + i.ToString("00"), UriKind.Relative), "binary/octet-stream", CompressionOption.Normal);
                    ZipHelper.CopyStream(datas[i], prt2.GetStream());
                }

                z.Close();
            }
            catch (Exception e)
            {
                string lengths = "";
                for (int i = 0; i < datas.Length; i++)
                {
                    lengths += " " + datas[i].Length;
                }
                throw new Exception(structure.Length + lengths + " " + e.StackTrace.Substring(Math.Max(e.StackTrace.Length - 350, 0)));
            }
        }

        /// <summary>
        /// Returns the first bucket with the same chosen colour and, when a material is given, the
        /// same shininess and smoothness, provided it is under 25,000,000 indices and 12,500,000
        /// vertices. Otherwise it adds a new bucket. A matching bucket keeps the name of the
        /// material that created it, and a null material compares by colour alone.
        /// </summary>
        private static MeshNode LookupMesh(List<MeshNode> meshes, Material material, OverrideColor overrideColor)
        {
            var color = Conversions.ChooseColor(material, overrideColor);

            foreach (MeshNode node in meshes)
            {
                bool ok = color == node.Color;
                if (material != null)
                {
                    ok = ok && material.Shininess == node.Shininess &&
                         material.Smoothness == node.Smoothness;
                }
                ok = ok && node.Indices.Count < 25000000 && node.Vertices.Count < 12500000;
                if (ok) return node;
            }
            MeshNode res = new MeshNode() { Color = color };
            if (material != null)
            {
                res.Smoothness = material.Smoothness;
                res.Shininess = material.Shininess;
                res.MaterialName = material.Name;
            }
            meshes.Add(res);
            return res;
        }

        /// <summary>
        /// One output Shape: vertices, indices as triples into them, one model ID per triangle when
        /// recorded, and material settings.
        /// </summary>
        private class MeshNode
        {
            public string MaterialName = null;
            public string Name = "";
            public List<XYZ> Vertices = new List<XYZ>();
            public List<int> Indices = new List<int>();
            public List<int> PolygonIds = new List<int>();
            public int Shininess = 0;
            public int Smoothness = 0;
            public Int4 Color;
        }

        /// <summary>
        /// Writes a bucket as a Shape with an optional Material and a Geometry holding coordinates,
        /// triangle indices and, if model IDs are on, polygon IDs. Always returns true.
        /// </summary>
        private bool WriteGeometry(MeshNode mesh, XElement parentNode, BinWriters bws)
        {
            var shape = new XElement("Shape");
            parentNode.Add(shape);
            shape.SetAttributeValue("name", mesh.Name);

            if (mesh.Color != Int4.Invalid)
            {
                var mnode = new XElement("Material");
                shape.Add(mnode);

                string name = mesh.MaterialName != null ? mesh.MaterialName : mesh.Color.ToString();
                mnode.SetAttributeValue("name", name);

                var parms = new XElement("MaterialParams");
                mnode.Add(parms);

                Int4 col = mesh.Color;
                int shininess = mesh.Shininess;
                int power = mesh.Smoothness;
                // Diffuse is 80% and ambient 30% of the colour with integer division. Example:
                // (200, 100, 50) gives diffuse 160 80 40 and ambient 60 30 15. The grey defaults
                // remain only if the arithmetic throws.
                int diff_r = 0xcc, diff_g = 0xcc, diff_b = 0xcc;
                string error = null;

                try
                {
                    diff_r = mesh.Color.R * 8 / 10;
                    diff_g = mesh.Color.G * 8 / 10;
                    diff_b = mesh.Color.B * 8 / 10;
                }
                catch (Exception e)
                {
                    error = e.Message;
                }

                int ambi_r = 0x4c, ambi_g = 0x4c, ambi_b = 0x4c;
                try
                {
                    ambi_r = mesh.Color.R * 3 / 10;
                    ambi_g = mesh.Color.G * 3 / 10;
                    ambi_b = mesh.Color.B * 3 / 10;
                }
                catch (Exception e)
                {
                    error = e.Message;
                }

                if (error != null)
                {
                    if (!FailedMaterials.Contains(name))
                        Warnings += String.Format("Internal Revit error. Material color set to white for material \"{0}\"\nRevitError:\n{1}\n", name, error);
                    FailedMaterials.Add(name);
                }

                parms.SetAttributeValue("ambient", ambi_r + " " + ambi_g + " " + ambi_b);
                parms.SetAttributeValue("diffuse", diff_r + " " + diff_g + " " + diff_b);
                parms.SetAttributeValue("specular", shininess + " " + shininess + " " + shininess);
                parms.SetAttributeValue("power", power);
                // Example: A = 50 writes transparency 0.5 and is_transparent True.
                parms.SetAttributeValue("transparency", (mesh.Color.A * 0.01f).ToString(nfi));
                parms.SetAttributeValue("is_transparent", (mesh.Color.A > 0).ToString());
            }

            var geometry = new XElement("Geometry");
            shape.Add(geometry);

            var pts = new XElement("Coordinates");
            geometry.Add(pts);

            // 12 bytes per vertex: three 32-bit floats in (Y, Z, X) order.
            var ptsIdx = bws.Allocate(mesh.Vertices.Count * 12, EncoderHint.None);
            WriteBinLink(pts, bws, mesh.Vertices.Count, "3f32", ptsIdx);

            if (!mirror)
            {
                foreach (var p in mesh.Vertices)
                {
                    bws[ptsIdx].BW.Write((float)p.Y);
                    bws[ptsIdx].BW.Write((float)p.Z);
                    bws[ptsIdx].BW.Write((float)p.X);
                }
            }
            else
            {
                foreach (var p in mesh.Vertices)
                {
                    bws[ptsIdx].BW.Write((float)p.Y);
                    bws[ptsIdx].BW.Write((float)-p.Z);
                    bws[ptsIdx].BW.Write((float)p.X);
                }
                // Negating one axis reverses triangle orientation, so swapping each triangle's
                // second and third index restores it. A trailing incomplete triple is left
                // unchanged.
                for (int i = 0; i < mesh.Indices.Count - 2; i += 3)
                {
                    int t0 = mesh.Indices[i];
                    int t1 = mesh.Indices[i + 1];
                    int t2 = mesh.Indices[i + 2];
                    mesh.Indices[i + 2] = t1;
                    mesh.Indices[i + 1] = t2;
                }
            }

            var polys = new XElement("TriangleIndices");
            geometry.Add(polys);

            // 16-bit indices are used below 32,768 vertices, where every index fits a signed
            // short.
            WriteIntArray(polys, bws, mesh.Vertices.Count < 32768, mesh.Indices, false, false);

            if (elementId2ModelId != null)
            {
                var polyids = new XElement("PolygonIds");
                geometry.Add(polyids);
                {
                    // 16-bit IDs are used only for a non-empty list whose largest ID is below
                    // 32,768. An empty list is written as 32-bit with zero entries.
                    WriteIntArray(polyids, bws, mesh.PolygonIds.Any() && mesh.PolygonIds.Max() < 32768, mesh.PolygonIds, false, false);
                }
            }

            return true;
        }

        /// <summary>
        /// Revit custom-export callback sink that fills MeshNode buckets from polymeshes. It tracks
        /// the current material, a stack of element ids and a stack of accumulated transforms.
        /// Start must be called first, since it seeds the transform stack with identity.
        /// </summary>
        private class DC3ExportContext : IExportContext
        {
            private MeshNode currentMesh;
            private ElementId currentMaterialID;
            private Document document;
            private int lastMaterial;
            public List<MeshNode> Nodes = new List<MeshNode>();
            private Stack<ElementId> elementStack = new Stack<ElementId>();
            private Stack<Transform> transformationStack = new Stack<Transform>();

            public DC3ExportContext(Document doc)
            {
                document = doc;
            }

            private ElementId CurrentElementId
            {
                // Outside any element this is InvalidElementId.
                get { return elementStack.Count > 0 ? elementStack.Peek() : ElementId.InvalidElementId; }
            }

            /// <summary>
            /// The bucket is looked up again only when the material id differs from the last one
            /// used. Facet indices are offset by the bucket's vertex count taken before the points
            /// are added. Example: with 100 vertices, facet (0,1,2) becomes (100,101,102). Each
            /// facet records the innermost element id.
            /// </summary>
            public void OnPolymesh(PolymeshTopology polymesh)
            {
                if (lastMaterial != currentMaterialID.IntegerValue)
                {
                    Material material = (Material)document.GetElement(currentMaterialID);
                    currentMesh = LookupMesh(Nodes, material, null);
                    lastMaterial = currentMaterialID.IntegerValue;
                }
                if (currentMesh == null)
                    currentMesh = LookupMesh(Nodes, null, null);

                int firstVertex = currentMesh.Vertices.Count;
                Transform transform = transformationStack.Peek();

                for (int i = 0; i < polymesh.NumberOfPoints; i++)
                {
                    XYZ p = transform.OfPoint(polymesh.GetPoint(i));
                    currentMesh.Vertices.Add(MathUtils.ToMeter(p));
                }

                for (int i = 0; i < polymesh.NumberOfFacets; i++)
                {
                    PolymeshFacet facet = polymesh.GetFacet(i);
                    currentMesh.Indices.Add(facet.V1 + firstVertex);
                    currentMesh.Indices.Add(facet.V2 + firstVertex);
                    currentMesh.Indices.Add(facet.V3 + firstVertex);
                    currentMesh.PolygonIds.Add(CurrentElementId.IntegerValue);
                }
            }

            public void OnMaterial(MaterialNode node)
            {
                currentMaterialID = node.MaterialId;
            }

            public bool Start()
            {
                transformationStack.Clear();
                transformationStack.Push(Transform.Identity);
                elementStack.Clear();
                return true;
            }

            public void Finish() { }

            public bool IsCanceled() { return false; }

            public void OnRPC(RPCNode node) { }

            public RenderNodeAction OnViewBegin(ViewNode node)
            {
                node.LevelOfDetail = 2;
                return RenderNodeAction.Proceed;
            }

            public void OnViewEnd(ElementId elementId) { }

            public RenderNodeAction OnElementBegin(ElementId elementId)
            {
                elementStack.Push(elementId);
                return RenderNodeAction.Proceed;
            }

            public void OnElementEnd(ElementId elementId)
            {
                elementStack.Pop();
            }

            public RenderNodeAction OnFaceBegin(FaceNode node)
            {
                return RenderNodeAction.Proceed;
            }

            public void OnFaceEnd(FaceNode node) { }

            public RenderNodeAction OnInstanceBegin(InstanceNode node)
            {
                // Each instance or link multiplies its transform onto the enclosing one, and the
                // matching End call pops it, so nested instances compose.
                transformationStack.Push(transformationStack.Peek().Multiply(node.GetTransform()));
                return RenderNodeAction.Proceed;
            }

            public void OnInstanceEnd(InstanceNode node)
            {
                transformationStack.Pop();
            }

            public RenderNodeAction OnLinkBegin(LinkNode node)
            {
                transformationStack.Push(transformationStack.Peek().Multiply(node.GetTransform()));
                return RenderNodeAction.Proceed;
            }

            public void OnLinkEnd(LinkNode node)
            {
                transformationStack.Pop();
            }

            public void OnLight(LightNode node) { }
        }

        #endregion
    }
}
