/*
 * Exercises the batch export of several model files against a service server started fresh for
 * each test. BatchOptions builds one parent PublishingOptions that holds the login and the CAD
 * endpoint, plus one child entry per file in ExportModels. BuildingExplorerExport.ExportModels
 * opens each file through the shared Application and returns one result per entry, in entry order.
 * Each test first writes its .rvt files into a private temporary folder, then checks both the
 * results and what the server lists for building 101.
 */
using System;
using System.IO;
using System.Linq;
using NordeBex.ClientLib;
using RevitPlugin;
using RevitPlugin.Bim.Wizard;
using RevitPlugin.BuildingExplorer;
using ServiceStandIn;
using Xunit;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace Calbedex.Tests
{
    /// <summary>
    /// The batch export's run over the files the batch wizard chose (BuildingExplorerExport.ExportModels), with
    /// model files opened through the Revit stand-in, against the service stand-in.
    /// </summary>
    public class BatchExportTests : IDisposable
    {
        /// <summary>
        /// Text written into each good .rvt file: a project name, one level, a 3D view, a room and
        /// a boxed element, enough for a file to export successfully and pass the 3D step.
        /// </summary>
        const string Model = @"ProjectInfo: Name=Block
Level: Name=Level 1; Elevation=0
View3D: Name={3D}; ViewType=ThreeD
Room: Name=Office; Number=101; LevelId=Level 1; Area=300; Geometry=box 0,0,0 20,15,10
Element: Name=Column; LevelId=Level 1; Geometry=box 2,2,0 3,3,10
";
        readonly StandInServer server;
        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        readonly Application application = new Application();

        public BatchExportTests()
        {
            server = StandIn.Start();
            // Set before BatchOptions logs in; the address is static, so it outlives this test
            // instance.
            ServiceConnection.UserServiceAddress = server.BaseUrl + "id/service.aspx";
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The options as the batch wizard's file page commits them: one entry per file, new models of building 101.
        /// </summary>
        PublishingOptions BatchOptions(params string[] files)
        {
            var options = new PublishingOptions { Auth = Login.GetAuth("anna.berg@example.com", "Harbour-2024"), CadEndpoint = server.BaseUrl + "CAD.aspx" };
            // Entries keep the argument order, which the tests rely on when indexing results;
            // ModelName drops the extension, so "Tower.rvt" gives "Tower".
            foreach (string file in files)
                options.ExportModels.Add(new PublishingOptions { LocalPath = Path.Combine(folder, file), SiteID = 1, AdminSiteRightsID = 11, BuildingID = 101, BuildingBaseID = 1101,
                    ExternalID = Guid.NewGuid().ToString(), ModelName = Path.GetFileNameWithoutExtension(file) });
            return options;
        }

        [Fact]
        public void BatchExportUploadsEachFileAsAModelOfTheBuilding()
        {
            File.WriteAllText(Path.Combine(folder, "Tower.rvt"), Model);
            File.WriteAllText(Path.Combine(folder, "Annex.rvt"), Model);
            var options = BatchOptions("Tower.rvt", "Annex.rvt");

            var results = BuildingExplorerExport.ExportModels(application, options);

            Assert.All(results, r => Assert.Equal(ExportStatus.SUCCESS, r.Status));
            Assert.Contains(ExportSteps.EXPORT3D, results[0].Steps);
            var models = options.GetService().GetBuildingModels(101);
            // The server lists models in upload order and by full file name, extension included,
            // even though ModelName had it stripped.
            Assert.Equal(new[] { "Tower.rvt", "Annex.rvt" }, models.Select(m => m.FileName));
            Assert.All(models, m => Assert.NotNull(m.MainUpload));
            // Every document the batch opened has been closed again.
            Assert.True(application.Documents.IsEmpty);
        }

        [Fact]
        public void AFileThatDoesNotOpenFailsAndTheNextIsExported()
        {
            // Holds only a level record with a Height field, so this file does not open; its
            // failure must name the file and still let the next entry run.
            File.WriteAllText(Path.Combine(folder, "Broken.rvt"), "Level: Name=Level 1; Height=3\n");
            File.WriteAllText(Path.Combine(folder, "Annex.rvt"), Model);
            var options = BatchOptions("Broken.rvt", "Annex.rvt");

            var results = BuildingExplorerExport.ExportModels(application, options);

            Assert.Equal(new[] { ExportStatus.FAILED, ExportStatus.SUCCESS }, results.Select(r => r.Status).ToArray());
            Assert.Contains("Broken.rvt", results[0].Message);
            Assert.Equal("Annex.rvt", options.GetService().GetBuildingModels(101).Single().FileName);
        }
    }
}
