/*
 * Tests the single-model export and its helpers on a small Revit document built in the
 * constructor. The document has two levels 10 ft apart with a room on each, a boxed element, a
 * floor plan per level, a 3D view, a sheet holding both plans as viewports, and a door whose
 * family plan draws a leaf and swing. Door footprints are derived once from that document and
 * passed to every DbeExporter and floor-plan export. Export tests seed a server, build options as
 * the wizard would via WizardOptions and PageZero, run Export, then inspect the package zip and
 * query the server. The other tests call the room, area, filter, cylinder, footprint and sheet
 * helpers directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Calbedex.Shared.Geometry3D;
using RevitPlugin;
using RevitPlugin.Bim.Wizard;
using RevitPlugin.BuildingExplorer;
using ServiceStandIn;
using Xunit;
using Operation = RevitPlugin.Bim.Wizard.PublishingOptions.SheetSelectionObject.UpdateOperation;

namespace Calbedex.Tests
{
    /// <summary>
    /// The Upload command's export run (DbeExporter), on a small model built through the Revit
    /// stand-in, against the service stand-in.
    /// </summary>
    public class ExportTests : IDisposable
    {
        /// <summary>
        /// Left unset unless a test calls StartServer, which is why Dispose checks for null.
        /// </summary>
        StandInServer server;
        readonly Document doc = new Document();
        readonly Level level1, level2;
        readonly Room office;
        readonly ViewPlan plan1, plan2;
        readonly View3D view3D;
        readonly ViewSheet sheet;
        readonly Viewport port1, port2;
        readonly FamilyInstance door;
        readonly Dictionary<int, DbeFloorPlanElementsExport.FootPrint> footprints;

        public ExportTests()
        {
            doc.Add(new ProjectInfo());
            level1 = doc.Add(new Level { Name = "Level 1" });
            level2 = doc.Add(new Level { Name = "Level 2", ProjectElevation = 10 });
            // Sizes are in feet: X 0–20, Y 0–10, Z 0–10. The Comments parameter is exported as the
            // room's first Property.
            office = doc.Add(new Room { Name = "Office", Number = "101", Area = 200, LevelId = level1.Id, Geometry = GeometryElement.Box(0, 0, 0, 20, 10, 10) });
            office.Parameters.Insert(new Parameter("Comments", "Corner"));
            doc.Add(new Room { Name = "Store", Number = "201", Area = 100, LevelId = level2.Id, Geometry = GeometryElement.Box(0, 0, 10, 10, 10, 20) });
            doc.Add(new Element { Geometry = GeometryElement.Box(0, -1, 0, 20, 0, 20) });
            plan1 = doc.Add(new ViewPlan { Name = "Level 1", ViewType = ViewType.FloorPlan, GenLevel = level1, Outline = new BoundingBoxUV(-0.2, -0.1, 0.2, 0.1) });
            plan2 = doc.Add(new ViewPlan { Name = "Level 2", ViewType = ViewType.FloorPlan, GenLevel = level2, Outline = new BoundingBoxUV(-0.1, -0.1, 0.1, 0.1) });
            view3D = doc.Add(new View3D { Name = "{3D}", ViewType = ViewType.ThreeD });
            sheet = doc.Add(new ViewSheet { Name = "Plans", SheetNumber = "A101", ViewType = ViewType.DrawingSheet, Outline = new BoundingBoxUV(0, 0, 2.76, 1.95) });
            // port1's box (0.4 by 0.2) is larger than port2's (0.2 by 0.2), and that makes it the
            // viewport chosen when no id is given.
            port1 = doc.Add(new Viewport { ViewId = plan1.Id, BoxOutline = new Outline(new XYZ(0.1, 0.1, 0), new XYZ(0.5, 0.3, 0)) });
            port2 = doc.Add(new Viewport { ViewId = plan2.Id, BoxOutline = new Outline(new XYZ(1, 0.1, 0), new XYZ(1.2, 0.3, 0)) });
            sheet.Viewports.Add(port1.Id);
            sheet.Viewports.Add(port2.Id);

            // A door family whose plan view draws a leaf line and its swing between two reference planes 3 ft apart.
            var family = doc.Add(new Family { Name = "Single door" });
            var symbol = doc.Add(new FamilySymbol { Family = family, Category = doc.Settings.Categories[BuiltInCategory.OST_Doors] });
            var fdoc = doc.EditFamily(family);
            var fplan = fdoc.Add(new ViewPlan { ViewType = ViewType.FloorPlan });
            // The leaf runs from (−1.5, 0) to (−1.5, 3); the swing arc has a 3 ft radius and is
            // centred on the leaf's start.
            fdoc.Add(new SymbolicCurve { OwnerViewId = fplan.Id, GeometryCurve = Line.CreateBound(new XYZ(-1.5, 0, 0), new XYZ(-1.5, 3, 0)) });
            fdoc.Add(new SymbolicCurve { OwnerViewId = fplan.Id, GeometryCurve = Arc.Create(new XYZ(-1.5, 0, 0), 3, 0, Math.PI / 2, XYZ.BasisX, XYZ.BasisY) });
            // The planes sit at X −1.5 and 1.5 ft, and the values 0 and 2 are stored as their
            // GENERIC_REFERENCE_TYPE parameter.
            foreach (var side in new[] { 0, 2 })
            {
                var plane = fdoc.Add(new ReferencePlane { OwnerViewId = fplan.Id, BubbleEnd = new XYZ(side == 0 ? -1.5 : 1.5, 0, 0), Normal = XYZ.BasisX });
                plane.Parameters.Insert(new Parameter("Reference", side, BuiltInParameter.GENERIC_REFERENCE_TYPE));
            }
            // The door is placed by a 10 ft X translation; its 6 ft width against the family's 3
            // ft between planes doubles the footprint, as the mirrored-door test traces.
            door = doc.Add(new FamilyInstance { Symbol = symbol, Category = symbol.Category, LevelId = level1.Id, Transform = Transform.CreateTranslation(new XYZ(10, 0, 0)),
                BoundingBox = new BoundingBoxXYZ { Min = new XYZ(8, -0.5, 0), Max = new XYZ(12, 0.5, 7) }, Geometry = GeometryElement.Box(8, -0.5, 0, 12, 0.5, 7) });
            door.Parameters.Insert(new Parameter("Width", 6.0, BuiltInParameter.FAMILY_WIDTH_PARAM));
            // Runs after the family curves, planes and door width are in place, so the footprints
            // are built from the complete door.
            footprints = DbeFloorPlanElementsExport.GetDoorFootprintsByFamilyId(doc);
        }

        public void Dispose()
        {
            server?.Stop();
        }

        /// <summary>
        /// Starts the stand-in on its seed data, with site 1 allowing the given polygons.
        /// </summary>
        void StartServer(int maxPolygons = 500000)
        {
            // The seed data is copied to a temp file with site 1's MaxBuildingPolygons
            // overwritten, so the limit applies only to this server.
            var data = XDocument.Load(StandIn.Data);
            data.Root.Elements("Site").First().SetAttributeValue("MaxBuildingPolygons", maxPolygons);
            string file = Path.GetTempFileName();
            data.Save(file);
            server = StandIn.Start(file);
        }

        /// <summary>
        /// The options as the wizard leaves them for a new model of building 101: the plan of
        /// level 1, the sheet aligned on the given viewport, both levels new.
        /// </summary>
        PublishingOptions WizardOptions(int? viewport)
        {
            var o = new PublishingOptions
            {
                Auth = StandIn.Auth, CadEndpoint = server.BaseUrl + "CAD.aspx", SiteID = 1, BuildingID = 101, BuildingBaseID = 1101,
                ExternalID = "5d0c7e62-1a2b-4c3d-8e9f-0a1b2c3d4e5f", ModelName = "Tower", SharedOrigin = new Double3(0, 0, 0),
                LevelsAllowed = true, View3DID = view3D.Id.IntegerValue, View3DName = view3D.Name
            };
            o.Document = doc;
            // The ExternalID's UTF-8 bytes salt the hashes that derive each DrawingUniqueID from
            // an element's UniqueId; the republish test hashes viewports with the same salt to
            // match the stored selection.
            byte[] salt = Encoding.UTF8.GetBytes(o.ExternalID);
            o.Views.Add(new PublishingOptions.SheetSelectionObject { ViewID = plan1.Id.IntegerValue, Name = plan1.Name, FragmentExternalID = plan1.UniqueId, DrawingUniqueID = DocumentHelper.HashGuid(plan1.UniqueId, salt) });
            o.Sheets.Add(new PublishingOptions.SheetSelectionObject { ViewID = sheet.Id.IntegerValue, Name = sheet.Name, SheetNumber = "A101", FragmentExternalID = sheet.UniqueId,
                DrawingUniqueID = DocumentHelper.HashGuid(sheet.UniqueId, salt), ActiveViewPortID = viewport });
            o.LevelMappings.Add(new PublishingOptions.LevelMapping { RevitElementID = level1.Id.IntegerValue, NewName = "Level 1" });
            o.LevelMappings.Add(new PublishingOptions.LevelMapping { RevitElementID = level2.Id.IntegerValue, NewName = "Level 2" });
            return o;
        }

        /// <summary>
        /// GetEntry returns null for a missing name, so an absent entry fails here with a
        /// NullReferenceException.
        /// </summary>
        static XElement Entry(ZipArchive zip, string name)
        {
            using (var s = zip.GetEntry(name).Open())
                return XElement.Load(s);
        }

        [Fact]
        public void ExportUploadsThePackageAndTheServerReportsModelAndDrawings()
        {
            StartServer();
            var o = WizardOptions(port1.Id.IntegerValue);
            var exporter = new DbeExporter(o, footprints, "Tower.rvt");

            var result = exporter.Export();

            Assert.Equal(ExportStatus.SUCCESS, result.Status);
            Assert.Equal(new[] { ExportSteps.EXPORTROOMS, ExportSteps.EXPORTVIEWS, ExportSteps.EXPORT3D, ExportSteps.VALIDATION_COMPLEXITY, ExportSteps.EXPORTSHEETS,
                ExportSteps.PACKAGING, ExportSteps.UPLOADING, ExportSteps.COMPLETE }, result.Steps.ToArray());
            using (var zip = ZipFile.OpenRead(exporter.PackageFile))
            {
                var manifest = Entry(zip, "manifest.xml");
                Assert.Equal("2", (string)manifest.Element("roomfile").Attribute("maxid"));
                // Four boxes of twelve triangles: two rooms, the wall and the door.
                Assert.Equal("48", (string)manifest.Element("dc3file").Attribute("polycount"));
                Assert.Equal(new[] { "Level 1", "Plans" }, manifest.Elements("dwgfile").Select(d => (string)d.Attribute("viewname")));
                Assert.Equal("<fragmentfile>", (string)manifest.Element("dwgfile").Attribute("filepath"));
                var rooms = Entry(zip, "rooms.xml").Elements("Room").ToList();
                Assert.Equal(new[] { "Office", "Store" }, rooms.Select(r => (string)r.Attribute("Name")));
                // 200 sq ft × 0.3048² = 18.5806 m², written to three decimals.
                Assert.Equal("18.581", (string)rooms[0].Attribute("Area"));
                Assert.Equal("Corner", (string)rooms[0].Element("Property").Attribute("Value"));
                // Six coordinate pairs: the floor's two triangles, as the rooms test spells out.
                Assert.Equal(6, ((string)rooms[0].Element("Triangles").Attribute("Coords")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length);
                var data = new MemoryStream();
                // model.dc3 is itself a zip, buffered in memory so that it can be opened as a
                // nested archive.
                zip.GetEntry("model.dc3").Open().CopyTo(data);
                using (var dc3 = new ZipArchive(data))
                    Assert.Equal(48 * 3, Entry(dc3, "structure.xml").Descendants("TriangleIndices").Sum(t => (int)t.Attribute("entries")));
                // Each exported plan gets its own folder, named "plan" plus the view's integer id.
                var doors = Entry(zip, "plan" + plan1.Id.IntegerValue + "/floorplaninfo.xml").Descendants("door").ToList();
                Assert.Equal(door.UniqueId, (string)doors.Single().Attribute("guid"));
            }

            var cad = o.GetService();
            var model = cad.GetBuildingModels(101).Single();
            Assert.Equal(exporter.UploadResult.BuildingModelID, model.ID);
            // The model's main upload is identified by the document's ProjectInformation UniqueId.
            Assert.Equal(doc.ProjectInformation.UniqueId, model.MainUpload.ExternalID);
            var drawings = cad.GetDrawingExportSettings(101, model.ID);
            Assert.Equal(o.Views[0].DrawingUniqueID, drawings.Views.Single().ExternalID);
            Assert.Equal("Plans", drawings.Sheets.Single().SheetName);

            // The next export of the model, with the plan marked Delete, removes its drawing.
            o.BuildingModelID = model.ID;
            o.Views[0].Operation = Operation.Delete;
            Assert.Equal(ExportStatus.SUCCESS, new DbeExporter(o, footprints, "Tower.rvt").Export().Status);
            drawings = cad.GetDrawingExportSettings(101, model.ID);
            Assert.Empty(drawings.Views);
            // The sheet's drawing remains, and only the view marked Delete is removed.
            Assert.Single(drawings.Sheets);
        }

        /// <summary>
        /// The calls page 0 (BuildingSelection) makes for the open file in building 101, with the
        /// values its code-behind computes, and the later pages' calls with the model id it
        /// leaves: the model whose main upload carries the file name, else 0 for "&lt;new file&gt;".
        /// </summary>
        int PageZero(PublishingOptions o)
        {
            var cad = o.GetService();
            // The server matches models by the project info UniqueId and the base file name from
            // GetRvtBaseFileName.
            string fileID = doc.ProjectInformation.UniqueId, file = BuildingExplorerExport.GetRvtBaseFileName(doc);
            var settings = cad.GetExportSettings(0, fileID, file, 0);
            var model = cad.GetBuildingModels(101).FirstOrDefault(m => m.MainUpload?.FileName == file);
            int id = model?.ID ?? 0;
            // The server's preselected model must agree with the model found by file name.
            Assert.Equal(id, settings.SelectedModelID);
            // LevelsAllowed comes from the site restrictions queried with no model id.
            o.LevelsAllowed = cad.GetSiteRestrictions(101, null).LevelsAllowed;
            cad.GetExportSettings(1, fileID, file, id);
            // For an existing model validation returns this options' ExternalID, and for a new
            // model null; a republish therefore needs the ExternalID unchanged.
            Assert.Equal(model == null ? null : o.ExternalID, cad.ValidateBuildingModelSelection(1, 101, id, fileID, file).BuildingModelExternalId);
            // The results are discarded, because only making these calls in page order matters
            // here.
            cad.GetDrawingExportSettings(101, id);
            cad.GetSiteRestrictions(101, id);
            cad.GetLevels(101, id);
            return id;
        }

        [Fact]
        public void NewModelPublishesAndARepublishFindsItKeepsTheViewportAndLeavesUnchangedDrawingsOut()
        {
            StartServer();
            // The document needs a path before GetRvtBaseFileName can return "Tower"-based names
            // used to find the model again.
            doc.PathName = Path.Combine(Path.GetTempPath(), "Tower.rvt");
            string file = BuildingExplorerExport.GetRvtBaseFileName(doc);
            var o = WizardOptions(port2.Id.IntegerValue);
            // No model has this file name yet, so PageZero returns 0 and the export creates a new
            // model.
            Assert.Equal(0, o.BuildingModelID = PageZero(o));
            Assert.Equal(ExportStatus.SUCCESS, new DbeExporter(o, footprints, file).Export().Status);

            // The second PageZero finds the new model by its main upload's file name.
            o.BuildingModelID = PageZero(o);
            var cad = o.GetService();
            Assert.Equal(cad.GetBuildingModels(101).Single().ID, o.BuildingModelID);
            // SheetConfiguration takes the part before the SelectionInfo as the viewport chosen last time.
            string stored = cad.GetDrawingExportSettings(101, o.BuildingModelID).Sheets.Single().GeometrySelection;
            // Each of the sheet's viewports is hashed with the ExternalID salt; exactly one must
            // equal the stored prefix, and it must be port2.
            Assert.Equal(port2.Id.IntegerValue, SheetHelper.GetViewportsSimple(sheet, false)
                .Single(v => DocumentHelper.HashElementGuid(doc, v.ElementID, Encoding.UTF8.GetBytes(o.ExternalID)) == stored.Substring(0, stored.IndexOf('<'))).ElementID);

            // The renamed plan exports another file; the sheet's file is unchanged.
            plan1.Name = "Ground floor";
            var exporter = new DbeExporter(o, footprints, file);
            Assert.Equal(ExportStatus.SUCCESS, exporter.Export().Status);
            // With ExcludeUnchangedDrawings as PublishingOptions leaves it, only the renamed
            // plan's drawing is uploaded, and the unchanged sheet is left out.
            Assert.Equal(new[] { o.Views[0].DrawingUniqueID }, exporter.UploadResult.Drawings.Select(d => d.ExternalID));
            // With exclusion off, both drawings are uploaded: views first, then sheets.
            o.ExcludeUnchangedDrawings = false;
            exporter = new DbeExporter(o, footprints, file);
            Assert.Equal(ExportStatus.SUCCESS, exporter.Export().Status);
            Assert.Equal(new[] { o.Views[0].DrawingUniqueID, o.Sheets[0].DrawingUniqueID }, exporter.UploadResult.Drawings.Select(d => d.ExternalID));
        }

        [Fact]
        public void SiteLimitExceededStopsAtTheComplexityCheck()
        {
            // The model's 48 polygons exceed this limit of 40.
            StartServer(maxPolygons: 40);

            var result = new DbeExporter(WizardOptions(null), footprints, "Tower.rvt").Export();

            Assert.Equal(ExportStatus.FAILED, result.Status);
            Assert.Equal(ExportSteps.VALIDATION_COMPLEXITY, result.Steps.Last());
            // A separate client queries the server; no model exists, because the run stopped
            // before its upload step.
            Assert.Empty(new RevitClient(StandIn.Auth, server.BaseUrl + "CAD.aspx").GetBuildingModels(101));
        }
    
        static string TempDir()
        {
            // Each call creates a new, uniquely named folder and returns its full path.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public void RoomsKeepTheirFloorTrianglesAndSkipOtherPhasesAndUnenclosedRooms()
        {
            var phase = doc.Add(new Phase { Name = "New Construction" });
            // Office joins the New Construction phase given to the builder. Store has no phase
            // parameter and is still exported. Old, placed in Existing, is skipped.
            office.Parameters.Insert(new Parameter("Phase", phase.Id, BuiltInParameter.ROOM_PHASE));
            var old = doc.Add(new Room { Name = "Old", Area = 50, Geometry = GeometryElement.Box(30, 0, 0, 40, 10, 10) });
            old.Parameters.Insert(new Parameter("Phase", doc.Add(new Phase { Name = "Existing" }).Id, BuiltInParameter.ROOM_PHASE));
            // With zero area and no geometry, this room is only reported in Warnings2D.
            doc.Add(new Room { Name = "Open", Area = 0 });
            string dir = TempDir();
            var builder = new RoomHelper.DbeRoomBuilder(dir, "rooms.xml", null, "New Construction", new Dictionary<int, string>(), null);

            RoomHelper.ExportRooms(doc, builder);
            // rooms.xml is read only after Save, since ExportRooms only fills the builder.
            builder.Save();

            var rooms = XElement.Load(Path.Combine(dir, "rooms.xml")).Elements("Room").ToList();
            Assert.Equal(new[] { "Office", "Store" }, rooms.Select(r => (string)r.Attribute("Name")));
            // The floor (Revit X 0-20 ft, Y 0-10 ft) as U = Y and V = -X in metres; walls and ceiling are dropped.
            Assert.Equal("0,0 3.048,0 3.048,-6.096 0,0 3.048,-6.096 0,-6.096 ", (string)rooms[0].Element("Triangles").Attribute("Coords"));
            // The room box's top at 10 ft is 3.048 m.
            Assert.Equal("3.048", (string)rooms[0].Attribute("MaxElevation"));
            Assert.Contains("Redundant or unenclosed room: Open", builder.Warnings2D);
        }

        [Fact]
        public void GrossAreasCarryTheirLevelAndAViewExportsOnlyGrossSchemes()
        {
            var scheme = doc.Add(new AreaScheme { IsGrossBuildingArea = true });
            // Upper sits on level 2 and spans Z 10–20 ft in a gross building area scheme.
            doc.Add(new Area { Name = "Upper", Area = 100, LevelId = level2.Id, AreaScheme = scheme, Geometry = GeometryElement.Box(0, 0, 10, 10, 10, 20) });
            doc.Add(new ViewPlan { Name = "Gross 2", ViewType = ViewType.AreaPlan, GenLevel = level2 });
            string dir = TempDir();
            // This DbeDwgFile supplies only the transform that the per-view ExportRooms overload
            // takes.
            var transform = new DbeDwgFile("", "", new BoundingBoxUV(), new XYZ(0, 0, 0), new XYZ(1, 0, 0), new XYZ(0, 0, -1), null);
            Func<Action<RoomHelper.DbeRoomBuilder>, List<XElement>> areas = export =>
            {
                // Level 2's id maps to "L2", which the exported GrossArea carries as
                // LevelPermanentID.
                var builder = new RoomHelper.DbeRoomBuilder(dir, "rooms.xml", null, null, new Dictionary<int, string> { { level2.Id.IntegerValue, "L2" } }, null);
                export(builder);
                builder.Save();
                return XElement.Load(Path.Combine(dir, "rooms.xml")).Elements("GrossArea").ToList();
            };

            var area = areas(b => RoomHelper.ExportRooms(doc, b)).Single();
            // Elevation 3.048 is 10 ft in metres.
            Assert.Equal(new[] { "Upper", "L2", "3.048" }, new[] { "Name", "LevelPermanentID", "Elevation" }.Select(n => (string)area.Attribute(n)));
            // Exporting through the area plan keeps the area only while its scheme is a gross
            // building area.
            Assert.Single(areas(b => RoomHelper.ExportRooms(doc, plan2, transform, b)));
            scheme.IsGrossBuildingArea = false;
            Assert.Empty(areas(b => RoomHelper.ExportRooms(doc, plan2, transform, b)));
        }

        [Fact]
        public void ViewFilterColoursOnlyElementsThatPassAllItsRules()
        {
            var solid = doc.Add(new FillPatternElement { FillPattern = new FillPattern { IsSolidFill = true } });
            var filter = doc.Add(new ParameterFilterElement());
            filter.Categories.Add(door.Category.Id);
            // One rule always passes and one never does; with both present the door fails the
            // filter and gets no override colour.
            filter.Rules.Add(new FilterRule { Test = e => true });
            filter.Rules.Add(new FilterRule { Test = e => false });
            view3D.FilterOverrides[filter.Id] = new OverrideGraphicSettings { ProjectionFillColor = new Color(200, 0, 0), ProjectionFillPatternId = solid.Id };
            Func<OverrideColor> colour = () => Conversions.GetElementOverrideColor(doc, view3D, new List<ParameterFilterElement> { filter }, door);

            Assert.Null(colour());
            // Removing the failing rule leaves a single passing rule, so the 200, 0, 0 override
            // applies.
            filter.Rules.RemoveAt(1);
            Assert.Equal(200, colour().Color.Red);
        }

        [Fact]
        public void CylinderRadiiAreNotMovedByTheInstanceTranslation()
        {
            var solid = new Solid();
            // Two planar caps at Z 0 and 10 ft and two half cylinders, with Radius[0] along X and
            // along Y, describe one cylinder of radius 1 ft.
            solid.Faces.Insert(new PlanarFace { Origin = XYZ.Zero });
            solid.Faces.Insert(new PlanarFace { Origin = new XYZ(0, 0, 10) });
            // The two halves of one cylinder of radius 1 ft.
            foreach (var radius in new[] { XYZ.BasisX, XYZ.BasisY })
            {
                var half = new CylindricalFace { Origin = XYZ.Zero, Axis = XYZ.BasisZ, BoundingBox = new BoundingBoxUV(0, 0, 3, 10) };
                half.Radius[0] = radius;
                solid.Faces.Insert(half);
            }
            var cylinders = new CylinderExtract(null);

            cylinders.TryAddCylinder(1, solid, Transform.CreateTranslation(new XYZ(100, 0, 0)));

            // The 100 ft shift shows up in the axis points as 30.48 m and the 10 ft height as
            // 3.048 m, while the radius stays 0.3048 m (1 ft).
            Assert.Equal("0 0 30.48 0 3.048 30.48 0.3048", cylinders.GetCylinderString(1));
        }

        [Theory]
        [InlineData(false, 1.8288)]
        [InlineData(true, -1.8288)]
        public void DoorFootprintIsScaledToTheDoorWidthAndMirrored(bool mirrored, double leafEndU)
        {
            door.Mirrored = mirrored;
            var ids = new Element2ModelID();
            // Registers the door in the id map that the floor-plan export receives.
            ids.ConvertToModelID(door, true);
            string dir = TempDir();
            int failed;

            DbeFloorPlanElementsExport.ExportFloorPlanElements(doc, null, dir, ids, plan1, new Double3(0, 0, 0), footprints, out failed);

            var leaf = XElement.Load(Path.Combine(dir, "floorplaninfo.xml")).Descendants("Line").Single();
            // The 3 ft leaf, drawn 1.5 ft left of the centre, doubles to 6 ft from 3 ft left of the door at X 10 ft.
            var end = Calbedex.Shared.Geometry2D.Double2.Parse((string)leaf.Attribute("end"));
            Assert.Equal(leafEndU, end.X, 4);
            // Doubled, the leaf runs from (−3, 0) to (−3, 6) ft, and the 10 ft shift puts its end
            // at Revit (7, 6). With U = Y and V = −X that is U 6 ft = 1.8288 m and V −7 ft;
            // mirroring negates Y, which gives −1.8288.
            Assert.Equal(-7 * 0.3048, end.Y, 4);
            Assert.Equal(0, failed);
        }

        [Fact]
        public void SheetAlignsOnTheChosenViewportTheLargestOrNone()
        {
            string dir = TempDir();
            Level level;
            // Yields the target view of the viewport the sheet export marked as selected, or null
            // if none is.
            Func<int?, View> selected = id => SheetHelper.ExportSheet(doc, dir, "sheet.dwfx", sheet, null, id, "Plans", out level, true).Viewports.SingleOrDefault(v => v.Selected)?.Target;

            // An explicit id selects that viewport, null falls back to the largest (port1), and 0
            // selects none.
            Assert.Equal(plan2, selected(port2.Id.IntegerValue));
            Assert.Equal(plan1, selected(null));
            Assert.Null(selected(0));

            // A larger viewport of a view that cannot be mapped still comes after the plans.
            var axo = doc.Add(new View3D { Name = "Axonometric", ViewType = ViewType.ThreeD, Outline = new BoundingBoxUV(-1, -1, 1, 1) });
            // Its 2 by 1.3 box is larger than either plan viewport.
            sheet.Viewports.Add(doc.Add(new Viewport { ViewId = axo.Id, BoxOutline = new Outline(new XYZ(0, 0.5, 0), new XYZ(2, 1.8, 0)) }).Id);
            // With true, the list still puts both plans first in their sheet order and the 3D view
            // last.
            Assert.Equal(new View[] { plan1, plan2, axo }, SheetHelper.GetViewportsSimple(sheet, true).Select(v => v.View).ToArray());
        }
    }
}
