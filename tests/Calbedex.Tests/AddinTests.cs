using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin;
using RevitPlugin.BuildingExplorer;
using RevitPlugin.CADService;
using RevitPlugin.ExternalEvents;
using ServiceStandIn;
using Xunit;

namespace Calbedex.Tests
{
    /// <summary>
    /// The add-in's service clients against the service stand-in.
    /// </summary>
    public class AddinClientTests : IDisposable
    {
        /// <summary>
        /// Set in the constructor and stopped in Dispose; its BaseUrl is the prefix for every page
        /// the clients call.
        /// </summary>
        readonly StandInServer server;

        public AddinClientTests()
        {
            server = StandIn.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }

        /// <summary>
        /// A null auth falls back to StandIn.Auth, so a test can replace the credentials but cannot
        /// pass null through to the client.
        /// </summary>
        RevitClient Cad(string auth = null) => new RevitClient(auth ?? StandIn.Auth, server.BaseUrl + "CAD.aspx");

        [Fact]
        public void CadClientReadsBuildingStatus()
        {
            BuildingStatus status = Cad().GetBuildingStatus(102);

            Assert.Equal("Office Pier", status.Name);
            Assert.Equal(BuildingStatusEnum.Ready, status.Status);
            Assert.Equal(11, status.SiteRightsID);
        }

        [Fact]
        public void CadResultCodesBecomeRevitClientExceptions()
        {
            // A wrong password maps to UnknownAuthenticationException, and the unknown building
            // 999 maps to InvalidInputException.
            Assert.Throws<RevitClient.UnknownAuthenticationException>(() => Cad("anna.berg@example.com:wrong").GetBuildingStatus(102));
            Assert.Throws<RevitClient.InvalidInputException>(() => Cad().GetBuildingStatus(999));
            // Site 2 allows 5 drawings.
            var fragments = Enumerable.Range(0, 6).Select(i => new FragmentInfo { FileID = "f" + i, FileData = new byte[1], Drawing = new DrawingInfo { ExternalID = "d" + i, Name = "D" + i } }).ToList();
            // Six fragments with distinct drawings, d0 to d5, are one more than the five the
            // comment above names, and the refusal comes back as InvalidUserInputException.
            Assert.Throws<RevitClient.InvalidUserInputException>(() => Cad().Upload(new List<LevelInfo>(), fragments, new List<string>(), 103, null, false, "Library", "Library.rvt", "x", null));
        }

        [Fact]
        public void BoxServiceMapsInvalidUserInputOnly()
        {
            var box = new BoxService(StandIn.Auth, 7, server.BaseUrl + "BoxCADService.aspx");

            // Only the InvalidUserInput result gets BoxService's own exception type.
            Assert.Throws<BoxService.InvalidUserInputException>(() => box.GetBoxCommentProject(8));
            // Any other result code, here a bad login, stays a generic ServerException whose
            // ResultCode holds the code's name.
            var other = Assert.Throws<CalbedexShared.RPC.BaseClient.ServerException>(() => new BoxService("nobody:x", 7, server.BaseUrl + "BoxCADService.aspx").GetBoxCommentProject(7));
            Assert.Equal("UnknownAuthentication", other.ResultCode);
        }

        [Fact]
        public void BinaryUploadFillsASlotOnceAndMapsInvalidInput()
        {
            // One slot is requested, so Single both takes its id and checks that exactly one came
            // back.
            string slot = Cad().CreateUploadSlots(1, 1).Single();
            var upload = new ExtendedBinaryUploadClient(server.BaseUrl + "BinaryUpload.aspx");

            upload.Upload(new byte[] { 1, 2, 3 }, "main.dc3", slot);

            // The second upload to a slot that already holds data is refused as
            // InvalidInputException.
            Assert.Throws<ExtendedBinaryUploadClient.InvalidInputException>(() => upload.Upload(new byte[] { 1 }, "main.dc3", slot));
        }
    }

    /// <summary>
    /// The add-in's Revit jobs on a stand-in document.
    /// </summary>
    public class AddinRevitTests
    {
        /// <summary>
        /// The document is set as the active UIDocument, so commands and external events that read
        /// the active document see it.
        /// </summary>
        static UIApplication Revit(Document doc) => new UIApplication(doc.Application) { ActiveUIDocument = new UIDocument(doc) };

        [Fact]
        public void BinaryDecoderFindsALabelAnywhereInTheFileAndReportsAMissingFile()
        {
            string file = System.IO.Path.GetTempFileName(), error;
            // The label sits behind 300 zero bytes as UTF-16 text, so the decoder must search the
            // whole file; the value it returns ends at the newline, giving 1234-abcd.
            System.IO.File.WriteAllBytes(file, new byte[300].Concat(System.Text.Encoding.Unicode.GetBytes("Unique Document GUID: 1234-abcd\nBuild: 2020")).ToArray());

            Assert.Equal("1234-abcd", new RevitPlugin.Bim.RevitBinaryDecoder(file).DecodeRevitBuildBinaries(RevitPlugin.Bim.RevitBinaryDecoder.DOCUMENT_UNIQUE_ID, 80, out error));
            // A missing file gives null, and the reason comes back through error, which starts
            // with "File: ".
            Assert.Null(new RevitPlugin.Bim.RevitBinaryDecoder(file + ".missing").DecodeRevitBuildBinaries("Build", 20, out error));
            Assert.StartsWith("File: ", error);
        }

        [Fact]
        public void SetPrintSettingsSavesACentredZoomedPrintSetting()
        {
            var doc = new Document();
            // Placement starts at LowerLeft, so the Center asserted below shows that the command
            // changed it.
            doc.PrintManager.PrintSetup.InSession.PrintParameters.PaperPlacement = PaperPlacementType.LowerLeft;
            string msg = null;

            Result result = new ADSetPrintsettings().Execute(new ExternalCommandData { Application = Revit(doc) }, ref msg, new ElementSet());

            Assert.Equal(Result.Succeeded, result);
            var saved = new FilteredElementCollector(doc).OfClass(typeof(PrintSetting)).Cast<PrintSetting>().Single();
            Assert.StartsWith("new_printsettings", saved.Name);
            Assert.Same(saved, doc.PrintManager.PrintSetup.CurrentPrintSetting);
            Assert.Equal(PaperPlacementType.Center, saved.PrintParameters.PaperPlacement);
            Assert.Equal(ZoomType.Zoom, saved.PrintParameters.ZoomType);
        }

        [Fact]
        public void ExportPrintSettingIsRemovedAndThePreviousOneRestored()
        {
            var doc = new Document();
            var previous = doc.Add(new PrintSetting { Name = "A3" });
            doc.PrintManager.PrintSetup.CurrentPrintSetting = previous;

            // FixPrintSettings adds one setting next to A3, giving the count of 2;
            // DeletePrintSettings must then remove it and make A3 current again.
            BuildingExplorerExport.FixPrintSettings(doc);
            Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(PrintSetting)).Count());
            BuildingExplorerExport.DeletePrintSettings(doc);

            Assert.Same(previous, new FilteredElementCollector(doc).OfClass(typeof(PrintSetting)).Single());
            Assert.Same(previous, doc.PrintManager.PrintSetup.CurrentPrintSetting);
        }

        /// <summary>
        /// Five 4-byte ints, 128 two-byte characters, three 2-byte shorts and two bytes give 20 +
        /// 256 + 6 + 2 = 284 bytes.
        /// </summary>
        [Fact]
        public void CommentsVersionCheckGivesTheNativeStructItsSize()
        {
            // OSVERSIONINFOEXW: five ints, 128 UTF-16 characters, three shorts and two bytes.
            Assert.Equal(284, Marshal.SizeOf(typeof(BoxComments.OSVERSIONINFOEX)));
        }

        [Fact]
        public void IsolationViewShowsOnlyTheCommentsElementsAndIsReused()
        {
            var doc = new Document();
            // A three-dimensional view family type is added so that the job has a type to create
            // its 3D view from.
            doc.Add(new ViewFamilyType { ViewFamily = ViewFamily.ThreeDimensional });
            var walls = Enumerable.Range(0, 3).Select(i => doc.Add(new Element()).Id).ToList();
            var uiapp = Revit(doc);
            var externals = new BoxCommentExternals();
            var eye = new XYZ(10, 0, 5);

            // Raise only queues the job; nothing changes in the document until RunPending runs it
            // against uiapp.
            externals.IsolationView.Raise(new Create3dView_Args { CommentID = 4, Name = "Comment view", ViewPoint = eye, Direction = -XYZ.BasisX, UpVector = XYZ.BasisZ,
                IsolationElements = walls.Take(2).ToList(), SelectionElements = walls.Take(1).ToList() });
            ExternalEvent.RunPending(uiapp);

            var view = (View3D)doc.ActiveView;
            Assert.Equal("Comment view", view.Name);
            Assert.Same(eye, view.GetOrientation().EyePosition);
            // The first two walls are isolated and stay visible; the third is hidden.
            Assert.Equal(new[] { true, true, false }, walls.Select(w => view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, w)));
            // The selection is the first wall, as given in SelectionElements.
            Assert.Equal(walls.Take(1), uiapp.ActiveUIDocument.Selection.GetElementIds());

            // Nothing to isolate: the same view shows everything again.
            externals.IsolationView.Raise(new Create3dView_Args { Name = "Comment view", ViewPoint = eye, Direction = -XYZ.BasisX, UpVector = XYZ.BasisZ,
                IsolationElements = new List<ElementId>(), SelectionElements = walls });
            ExternalEvent.RunPending(uiapp);

            // Exactly one View3D exists, and it is the same object as before, so the second
            // request created no new view.
            Assert.Same(view, new FilteredElementCollector(doc).OfClass(typeof(View3D)).Single());
            Assert.True(walls.All(w => view.IsElementVisibleInTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate, w)));
        }
    }
}
