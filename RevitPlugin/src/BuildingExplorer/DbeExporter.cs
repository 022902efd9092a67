/*
 * Exports a Revit model for the publish wizard and uploads it, driven entirely by the
 * PublishingOptions the wizard filled in. Export wraps Run and turns failures into an
 * ExportResult. Run writes rooms, drawings, the 3D model and per-plan door files into a fresh
 * OutputPath folder, zips the manifest and non-payload files into one package, then uploads the
 * package and each drawing's DWFx to slots and registers them all in one service call. The fields
 * are filled as Run goes and read by later steps. So ExportDrawing must run before the packaging
 * and upload, and UploadBoxFiles must run after UploadResult is set. Each instance writes into its
 * own folder and is meant for a single Export call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Calbedex.Shared.Geometry3D;
using Calbedex.Shared.Util;
using RevitPlugin.Bim.Wizard;
using RevitPlugin.Box;
using RevitPlugin.CADService;
using RevitPlugin.DC3;

namespace RevitPlugin.BuildingExplorer
{
    /// <summary>
    /// The export behind the publish wizard: writes what the options name, in ExportSteps order,
    /// into a package and uploads it. It holds no window, so it runs where WPF does not.
    /// </summary>
    public class DbeExporter
    {
        /// <summary>
        /// The options are read throughout and written in two places: GetLevels stores new level
        /// ids in them, and UploadBoxFiles stores the Box log id.
        /// </summary>
        private readonly PublishingOptions o;
        private readonly Document doc;
        private readonly Dictionary<int, DbeFloorPlanElementsExport.FootPrint> footprints;
        private readonly string originalFileName;
        private readonly byte[] salt;
        /// <summary>
        /// Shared by the 3D writer, which hands out the ids, and the floor plan export, which looks
        /// them up; that is why plans are processed after the 3D step.
        /// </summary>
        private readonly Element2ModelID modelIds = new Element2ModelID();
        private readonly List<DbeContentReference> contents = new List<DbeContentReference>();
        /// <summary>
        /// Drawings exported in this run, in selection order (views, then sheets); drawingFiles
        /// gives each one's DWFx name inside OutputPath.
        /// </summary>
        private readonly List<FragmentInfo> drawings = new List<FragmentInfo>();
        private readonly Dictionary<FragmentInfo, string> drawingFiles = new Dictionary<FragmentInfo, string>();
        /// <summary>
        /// Unique ids of drawings marked Delete; they are sent to the service and, when Box is
        /// configured, to Box as well.
        /// </summary>
        private readonly List<string> deleted = new List<string>();
        private readonly List<ViewPlan> plans = new List<ViewPlan>();
        private List<LevelInfo> levels;
        private Dictionary<int, string> levelMapping;
        private int roomCount, polyCount;
        private string boundingVolume;

        /// <summary>
        /// Steps reached, the last one being the step that failed when the export fails.
        /// </summary>
        public List<ExportSteps> Steps = new List<ExportSteps>();
        public string WarningsRooms = "";
        public string OutputPath;
        public string PackageFile;
        public UploadResult UploadResult;

        public DbeExporter(PublishingOptions options, Dictionary<int, DbeFloorPlanElementsExport.FootPrint> doorFootprintsByFamilyId, string originalFileName)
        {
            o = options;
            doc = options.Document;
            footprints = doorFootprintsByFamilyId ?? new Dictionary<int, DbeFloorPlanElementsExport.FootPrint>();
            this.originalFileName = originalFileName;
            // The salt the wizard pages hash drawing ids with.
            salt = Encoding.UTF8.GetBytes(options.ExternalID);
            // A folder with a new GUID in "N" form (32 hex digits, no hyphens) under the
            // configured temp dir, or the system temp path when none is set, so runs never share
            // files.
            OutputPath = Path.Combine(string.IsNullOrEmpty(Settings.Instance?.tempDir) ? Path.GetTempPath() : Settings.Instance.tempDir, "CalbedexBIM", Guid.NewGuid().ToString("N"));
        }

        public ExportResult Export()
        {
            try
            {
                // Created before Run because every writer and the manifest write straight into
                // this folder.
                Directory.CreateDirectory(OutputPath);
                Run();
                // COMPLETE is appended only on success; on failure Steps ends with the step that
                // threw.
                Steps.Add(ExportSteps.COMPLETE);
                return ExportResult.Success(WarningsRooms, Steps);
            }
            catch (RevitClient.UnknownAuthenticationException ex)
            {
                // Authentication and network failures get their own statuses so the result form
                // can tell them apart from other errors.
                return ExportResult.Failed(ExportStatus.SERVER_REJECTED_AUTHENTICATION, ex.Message, Steps, WarningsRooms);
            }
            catch (CalbedexShared.RPC.BaseClient.NetworkException ex)
            {
                return ExportResult.Failed(ExportStatus.CONNECTION_ERROR, ex.Message, Steps, WarningsRooms);
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions get the full trace written to the dump.
                TxtDump.WriteLine(ex.ToString());
                return ExportResult.Failed(ExportStatus.FAILED, ex.Message, Steps, WarningsRooms);
            }
        }

        private void Run()
        {
            levels = GetLevels();
            levelMapping = o.GetSimpleLevelMapping();
            var offset = new XYZ(o.SharedOrigin.X, o.SharedOrigin.Y, o.SharedOrigin.Z);
            // A surroundings-only upload carries no rooms, even when rooms are selected.
            if (o.ExportRooms && !o.SurroundingsOnly)
            {
                Steps.Add(ExportSteps.EXPORTROOMS);
                var builder = new RoomHelper.DbeRoomBuilder(OutputPath, "rooms.xml", salt, o.RoomPhase, levelMapping, o.DesignOption);
                RoomHelper.ExportRooms(doc, builder, offset);
                contents.Add(builder.Save());
                WarningsRooms = builder.Warnings2D;
                roomCount = builder.Count;
            }
            if (o.ExportViews && o.Views.Count > 0)
            {
                Steps.Add(ExportSteps.EXPORTVIEWS);
                foreach (var so in o.Views)
                {
                    // Sheets and Delete entries give no ViewPlan, so only exported plan views are
                    // kept for the door export below.
                    var plan = ExportDrawing(so, o.ViewMapping) as ViewPlan;
                    if (plan != null)
                        plans.Add(plan);
                }
            }
            // A missing id, or one that is not a 3D view, leaves view3D null, which skips the 3D
            // step and leaves the main file's geometry hash empty.
            View3D view3D = o.View3DID.HasValue ? doc.GetElement(new ElementId(o.View3DID.Value)) as View3D : null;
            if (o.Export3D && view3D != null)
            {
                Steps.Add(ExportSteps.EXPORT3D);
                double transparentArea;
                var extents = new List<XYZ>();
                polyCount = new DC3Writer { elementId2ModelId = modelIds }.WriteFile(doc, Path.Combine(OutputPath, "model.dc3"), false, false, view3D, out transparentArea, extents, 1, offset);
                // The box spans the per-axis minima and maxima of all extents points; with no
                // points the attribute is left null.
                boundingVolume = extents.Count == 0 ? null : new XElement("boundingvolume",
                    new XAttribute("min", MathUtils.GetPoint(new XYZ(extents.Min(p => p.X), extents.Min(p => p.Y), extents.Min(p => p.Z)))),
                    new XAttribute("max", MathUtils.GetPoint(new XYZ(extents.Max(p => p.X), extents.Max(p => p.Y), extents.Max(p => p.Z))))).ToString();
                contents.Add(new DbeDc3File("model.dc3", modelIds.Count, polyCount, transparentArea, boundingVolume));

                Steps.Add(ExportSteps.VALIDATION_COMPLEXITY);
                var limits = o.GetService().GetSiteRestrictions(o.BuildingID, ModelID);
                // Negative when the site already uses more polygons than it allows, so any model
                // then fails the check.
                int allowed = limits.MaxBuildingPolygons - limits.UsedBuildingPolygons;
                // When the settings instance or its limit is null, the lifted comparison is false
                // and only the site limit applies. Example: max 100000, used 40000, so allowed is
                // 60000; 75000 polygons gives 100*15000/100000 = 15%.
                if (polyCount > allowed || polyCount > SettingsBIM.Instance?.QA_MaxPolys)
                    throw new DbeTooLargeException("Export exceeds account model complexity by " + (100 * (polyCount - allowed) / Math.Max(1, limits.MaxBuildingPolygons)) + "%");
            }
            // The doors of the plans refer to the 3D model's ids, so they follow the 3D export. Each
            // plan gets its own folder, since every door export is named floorplaninfo.xml.
            foreach (var plan in plans)
            {
                int failed;
                var folder = Directory.CreateDirectory(Path.Combine(OutputPath, "plan" + plan.Id.IntegerValue));
                var info = DbeFloorPlanElementsExport.ExportFloorPlanElements(doc, salt, folder.FullName, modelIds, plan, o.SharedOrigin, footprints, out failed);
                // A plan whose door export returns nothing adds no entry to the manifest.
                if (info == null)
                    continue;
                // Makes the path relative to OutputPath, e.g. plan123/floorplaninfo.xml, so the
                // zip entry and the manifest agree.
                info.FilePath = folder.Name + "/" + info.FilePath;
                contents.Add(info);
            }
            if (o.ExportSheets && o.Sheets.Count > 0)
            {
                Steps.Add(ExportSteps.EXPORTSHEETS);
                foreach (var so in o.Sheets)
                    ExportDrawing(so, o.SheetMapping);
            }

            Steps.Add(ExportSteps.PACKAGING);
            // Each content entry writes its own manifest element relative to the shared origin.
            var manifest = new XElement("manifest", contents.Select(c => c.CreateManifest(o.SharedOrigin)));
            manifest.Save(Path.Combine(OutputPath, "manifest.xml"));
            PackageFile = Path.Combine(OutputPath, "model.daluxbim");
            using (var zip = ZipHelper.CreateFile(PackageFile))
            {
                // The manifest goes first; payload files (the drawings) are left out because each
                // is uploaded on its own below.
                foreach (var file in new[] { "manifest.xml" }.Concat(contents.Where(c => !c.IsPayload).Select(c => c.FilePath)))
                    ZipHelper.AddFile(zip, Path.Combine(OutputPath, file), new Uri("/" + file, UriKind.Relative), "application/octet-stream", CompressionOption.Normal);
            }
            // The main file's geometry selection starts with the salted hash of the 3D view, or is
            // empty without one.
            string geometry = view3D == null ? "" : DocumentHelper.HashGuid(view3D.UniqueId, salt);
            var main = new FragmentInfo
            {
                FileID = doc.ProjectInformation.UniqueId,
                GeometrySelection = geometry + o.PackSelectionInfo(null),
                BoundingVolume = boundingVolume,
                RoomCount = roomCount,
                PolygonCount = polyCount,
                IsMainFile = true
            };

            Steps.Add(ExportSteps.UPLOADING);
            var service = o.GetService();
            // Fetched only when unchanged drawings are to be left out; otherwise null, and every
            // drawing is uploaded.
            var published = o.ExcludeUnchangedDrawings ? service.GetDrawingExportSettings(o.BuildingID, o.BuildingModelID) : null;
            var all = new List<FragmentInfo> { main };
            foreach (var d in drawings)
            {
                // A sheet carries the viewport it is aligned on, a view the main file's 3D view;
                // each drawing stores the MD5 of its file, and one whose MD5 was stored for it at
                // the last publish is left out while ExcludeUnchangedDrawings is on.
                string md5 = MD5Tool.Calculate(File.ReadAllBytes(Path.Combine(OutputPath, drawingFiles[d])));
                d.GeometrySelection = (d.GeometrySelection ?? geometry) + o.PackSelectionInfo(md5);
                var last = new PublishingOptions();
                // With published null, or no earlier entry whose ExternalID matches, the lookup
                // passes null to UnpackSelectionInfo.
                last.UnpackSelectionInfo(published?.Sheets.Concat(published.Views).FirstOrDefault(f => f.ExternalID == d.FileID)?.GeometrySelection);
                if (last.UnpackedMd5Hash != md5)
                    all.Add(d);
            }
            // Slot i belongs to all[i]; index 0 is always the main file, so it gets the package
            // and the rest get their DWFx.
            var slots = service.CreateUploadSlots(all.Count, o.SiteID);
            var uploader = new ExtendedBinaryUploadClient(UploadEndpoint);
            for (int i = 0; i < all.Count; i++)
            {
                var file = i == 0 ? PackageFile : Path.Combine(OutputPath, drawingFiles[all[i]]);
                uploader.Upload(File.ReadAllBytes(file), Path.GetFileName(file), slots[i]);
                all[i].PayloadGuid = slots[i];
            }
            // Registers levels, uploaded fragments and deletions in one call; its result supplies
            // the ids the Box upload needs.
            UploadResult = service.Upload(levels, all, deleted, o.BuildingID, ModelID, o.SurroundingsOnly, o.ModelName, originalFileName, o.ExternalID, o.SiteProxyUrl);

            // Runs after the service upload because UploadBoxFiles reads drawing and model ids
            // from UploadResult.
            if (o.BoxSettings != null && !string.IsNullOrEmpty(o.BoxEndpoint) && (o.BoxFiles.Count > 0 || deleted.Count > 0))
            {
                Steps.Add(ExportSteps.BOXUPLOADING);
                UploadBoxFiles();
            }
        }

        private int? ModelID
        {
            // A non-positive id is passed as null rather than as a number.
            get { return o.BuildingModelID > 0 ? o.BuildingModelID : (int?)null; }
        }

        /// <summary>
        /// The binary upload service, beside the site's proxy when it has one, else beside the CAD
        /// service.
        /// </summary>
        private string UploadEndpoint
        {
            // Standard Uri resolution replaces what follows the base's last slash. A base ending
            // in a page name keeps its folder, while a base without a trailing slash loses its
            // last segment.
            get { return new Uri(new Uri(string.IsNullOrEmpty(o.SiteProxyUrl) ? o.CadEndpoint : o.SiteProxyUrl), "BinaryUpload.aspx").ToString(); }
        }

        /// <summary>
        /// The levels the wizard mapped. A level left without a server level becomes a new one,
        /// named by its salted id.
        /// </summary>
        private List<LevelInfo> GetLevels()
        {
            var result = new List<LevelInfo>();
            foreach (var lm in o.LevelMappings)
            {
                // Mappings whose element is gone or is not a Level are dropped from the list.
                var level = doc.GetElement(new ElementId(lm.RevitElementID)) as Level;
                if (level == null)
                    continue;
                if (lm.CalbedexExternalID == null)
                    lm.CalbedexExternalID = DocumentHelper.HashGuid(level.UniqueId, salt);
                result.Add(new LevelInfo
                {
                    ExternalID = lm.CalbedexExternalID,
                    Name = string.IsNullOrEmpty(lm.NewName) ? level.Name : lm.NewName,
                    Elevation = MathUtils.ToMeter(level.ProjectElevation) + o.SharedOrigin.Y,
                    Has3D = o.Export3D,
                    DefaultDrawingExternalID = lm.DefaultDrawingID,
                    UserType = lm.LevelType == LevelUserTypeEnum.Invalid ? LevelUserTypeEnum.Normal : lm.LevelType
                });
            }
            return result;
        }

        /// <summary>
        /// Exports one view or sheet of the selection to DWFx and records it for the manifest and
        /// the upload; a drawing marked Delete is only recorded for deletion. Returns the view.
        /// </summary>
        private View ExportDrawing(PublishingOptions.SheetSelectionObject so, PublishingOptions.ParameterMapping mapping)
        {
            string id = so.DrawingUniqueID;
            // A deleted drawing only contributes its id; nothing is exported and no fragment is
            // made.
            if (so.Operation == PublishingOptions.SheetSelectionObject.UpdateOperation.Delete)
            {
                deleted.Add(id);
                return null;
            }
            var view = doc.GetElement(new ElementId(so.ViewID)) as View;
            if (view == null)
                return null;
            var sheet = view as ViewSheet;
            // The element id keeps file names unique within OutputPath.
            string fileName = "drawing" + view.Id.IntegerValue + ".dwfx";
            // Views pass format 0, and with no sheet number they keep their own name anyway.
            string name = GetCalbedexName(view.Name, sheet?.SheetNumber, sheet == null ? 0 : o.NameFormatIndex);
            DbeDwgFile file;
            Level level = null;
            string geometry = null;
            if (sheet != null)
            {
                // Without a chosen viewport, 0 is passed.
                file = SheetHelper.ExportSheet(doc, OutputPath, fileName, sheet, salt, so.ActiveViewPortID ?? 0, name, out level, o.LevelsAllowed);
                // As SheetConfiguration reads the chosen viewport back from the stored selection.
                geometry = DocumentHelper.HashElementGuid(doc, ((DbeSheetFile)file).Viewports.FirstOrDefault(v => v.Selected)?.VP.Id.IntegerValue ?? 0, salt) ?? "";
            }
            else
            {
                var set = new ViewSet();
                set.Insert(view);
                // One DWFx per view, written directly into OutputPath under fileName.
                doc.Export(OutputPath, fileName, set, new DWFXExportOptions { CropBoxVisible = false, ExportingAreas = true, ExportObjectData = false, StopOnError = false });
                file = ViewFile(view, fileName, o.LevelsAllowed);
                file.CalbedexName = name;
                // With levels disallowed the view keeps no level, so the drawing gets no level id
                // below.
                level = o.LevelsAllowed ? view.GenLevel : null;
            }
            file.Include = true;
            file.IsPayload = true;
            // The view's parameter value wins; otherwise the mapping's constant discipline is
            // used.
            file.Discipline = MappedValue(view, mapping.DisciplineParameter) ?? mapping.ConstantDiscipline;
            file.SubDiscipline = MappedValue(view, mapping.SubDisciplineParameter);
            contents.Add(file);

            string levelId = null;
            // A level that has no entry in the mapping leaves levelId null.
            if (level != null)
                levelMapping.TryGetValue(level.Id.IntegerValue, out levelId);
            DrawingTypeEnum type;
            // Used when DrawingTypeEnum has a member named like the view type; otherwise it falls
            // back to Sheet or Drawing.
            if (!Enum.TryParse(view.ViewType.ToString(), out type))
                type = sheet != null ? DrawingTypeEnum.Sheet : DrawingTypeEnum.Drawing;
            var fragment = new FragmentInfo
            {
                FileID = id,
                GeometrySelection = geometry,
                IsMainFile = false,
                Drawing = new DrawingInfo
                {
                    ExternalID = id,
                    LevelExternalID = levelId,
                    Name = name,
                    DrawingNumber = sheet?.SheetNumber,
                    Mapped = file.ProjectElevation.HasValue,
                    OriginalElevation = file.ProjectElevation,
                    Origin = Vec(file.Origin),
                    UVec = Vec(file.XVec),
                    VVec = Vec(file.YVec),
                    Discipline = file.Discipline,
                    SubDiscipline = file.SubDiscipline,
                    Type = type
                }
            };
            // Recorded so the MD5, the upload and Box can find the file on disk.
            drawingFiles[fragment] = fileName;
            drawings.Add(fragment);
            return view;
        }

        /// <summary>
        /// The frame of a view's drawing: its lower left corner in model metres and its right and
        /// up directions, in the (Y, Z, X) order of the package, as SheetHelper maps a viewport.
        /// </summary>
        internal static DbeDwgFile ViewFile(View view, string fileName, bool levelsAllowed)
        {
            // The outline is on paper; multiplying by the view scale gives model size. At scale
            // 100, a 0.01 m corner becomes 1 m.
            var vbb = MathUtils.ToMeter(view.Outline);
            vbb.Min *= view.Scale;
            vbb.Max *= view.Scale;
            // Moves from the view origin to the lower left corner along the view's right and up
            // axes.
            var o = MathUtils.ToMeter(view.Origin) + view.RightDirection * vbb.Min.U + view.UpDirection * vbb.Min.V;
            double? elevation = null;
            if (view.GenLevel != null)
            {
                elevation = MathUtils.ToMeter(view.GenLevel.ProjectElevation);
                // A view tied to a level sits at that level's elevation, whatever the origin's
                // height.
                o = new XYZ(o.X, o.Y, elevation.Value);
            }
            var r = view.RightDirection;
            var u = view.UpDirection;
            // Bounds start at zero with the outline's width and height; points and axes are
            // reordered to (Y, Z, X). The elevation is passed only when levels are allowed.
            return new DbeDwgFile(fileName, view.UniqueId, new BoundingBoxUV(0, 0, vbb.Max.U - vbb.Min.U, vbb.Max.V - vbb.Min.V),
                new XYZ(o.Y, o.Z, o.X), new XYZ(r.Y, r.Z, r.X), new XYZ(u.Y, u.Z, u.X), levelsAllowed ? elevation : null)
            {
                ViewName = view.Name,
                ViewType = view.ViewType.ToString(),
                ViewScale = view.Scale
            };
        }

        private string MappedValue(View view, string parameter)
        {
            // Null when no parameter is mapped or the view lacks it, so the caller's fallback
            // applies.
            return parameter != null && view.ParametersMap.Contains(parameter) ? DocumentHelper.GetParameterValue(view.ParametersMap[parameter], doc) : null;
        }

        private static DrawingInfoVec3 Vec(XYZ v)
        {
            return new DrawingInfoVec3 { X = v.X, Y = v.Y, Z = v.Z };
        }

        /// <summary>
        /// The sheet name formats of SheetConfiguration ("Name", "Number", "Number - Name",
        /// "Name - Number"); a view has no number and keeps its name. SheetConfiguration.GetCalbedexName
        /// does the same, but that class is a WPF page, which the export must not load.
        /// </summary>
        internal static string GetCalbedexName(string name, string number, int formatindex)
        {
            // Views pass a null number, so the format index is ignored for them.
            if (number == null)
                return name;
            switch (formatindex)
            {
                case 1: return number;
                case 2: return number + " - " + name;
                case 3: return name + " - " + number;
                // Covers format 0 and any index outside 1 to 3.
                default: return name;
            }
        }

        /// <summary>
        /// Sends the files the Box page chose: the model file is the package, a drawing file its
        /// DWFx. Drawings deleted from the model are deleted from Box as well.
        /// </summary>
        private void UploadBoxFiles()
        {
            var box = new BoxService(o.Auth, o.BoxSettings.ProjectID, o.BoxEndpoint);
            // A log entry is made only when a message was typed; its id is then attached to every
            // file uploaded below.
            if (!string.IsNullOrWhiteSpace(o.BoxUploadLogMessage))
                o.BoxUploadLogID = box.CreateNewLogEntry(o.BoxUploadLogMessage);
            foreach (var f in o.BoxFiles)
            {
                var fragment = drawings.FirstOrDefault(d => d.FileID == f.ExternalID);
                // A drawing with no fragment from this run (deleted, or its view not found) has no
                // file and is skipped.
                string file = f.ModelFile ? PackageFile : fragment == null ? null : Path.Combine(OutputPath, drawingFiles[fragment]);
                if (file == null)
                    continue;
                // Null when the service returned no drawing with this external id.
                var drawingId = UploadResult.Drawings?.FirstOrDefault(d => d.ExternalID == f.ExternalID)?.ID;
                box.UploadFile(File.ReadAllBytes(file), new BoxUploadMetaData
                {
                    Filename = f.Name,
                    MasterID = f.MasterID,
                    FolderID = f.FolderID,
                    Properties = (f.Properties ?? new List<BoxCADProperty>()).Select(p => new KeyValueIntString { Key = p.PropertyDefinitionMasterID, Value = p.DummyDateTime?.ToString("o") ?? p.DummyString }).ToList(),
                    StatusCodeID = f.SelectedStatusID,
                    UploadLogID = o.BoxUploadLogID,
                    SelectedPackageID = o.BoxPackageSelectedID
                }, File.GetLastWriteTimeUtc(file).Ticks, f.ExternalID, drawingId, UploadResult.BuildingModelID, UploadResult.BuildingModelBaseID);
            }
            // Deletion in Box uses the model base id returned by the service upload.
            if (deleted.Count > 0)
                box.DeleteFiles(deleted, UploadResult.BuildingModelBaseID);
        }
    }
}
