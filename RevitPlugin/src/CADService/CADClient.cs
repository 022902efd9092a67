/*
 * Client for the CAD service's remote commands, built on a base RPC client that exchanges XML.
 * Each public method starts its command with NewCommand, which always adds the auth token, the
 * program and the _version field (initially 1). It then appends its own named arguments and sends
 * the command with SendCommandXml. Methods that return data read the Value element under Response
 * in the reply and deserialise it to their return type. LogError, LogFW and ValidateUser send
 * their command and discard the reply.
 */
using System.Collections.Generic;

namespace RevitPlugin.CADService
{
    public class CADClient : CalbedexShared.RPC.BaseClient
    {
        /// <summary>
        /// Auth token sent as an argument with every command.
        /// </summary>
        protected string _auth;
        protected CADServiceCommandsCADProgramEnum _program;
        /// <summary>
        /// Protocol version given to every command built by NewCommand.
        /// </summary>
        protected int _version = 1;

        public CADClient(string auth, CADServiceCommandsCADProgramEnum program, string serviceurl) : base(serviceurl)
        {
            _auth = auth;
            _program = program;
        }

        /// <summary>
        /// Every command starts here, so no command can leave out auth or program. Callers chain
        /// further arguments on the returned builder.
        /// </summary>
        protected CommandBuilder NewCommand(string name)
        {
            var command = new CommandBuilder(name, _version);
            // Across this client, plain ints, strings and bools go through AddArgumentSimple,
            // while the program enum, lists and nullable IDs go through AddArgument.
            command.AddArgumentSimple("auth", _auth);
            command.AddArgument("program", _program);
            return command;
        }

        public System.Collections.Generic.List<string> CreateUploadSlots(int slots, int siteID)
        {
            // The reply's Value is read as a list of strings.
            var doc = SendCommandXml(NewCommand("CreateUploadSlots").AddArgumentSimple("slots", slots).AddArgumentSimple("siteID", siteID));
            return (System.Collections.Generic.List<string>)serializer.GetValue(typeof(System.Collections.Generic.List<string>), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        public System.Collections.Generic.List<RevitPlugin.CADService.ViewBuildingModel> GetBuildingModels(int buildingId)
        {
            // Returns the building's models; the wizard matches queued files against their
            // FileName and ExternalID.
            var doc = SendCommandXml(NewCommand("GetBuildingModels").AddArgumentSimple("buildingId", buildingId));
            return (System.Collections.Generic.List<RevitPlugin.CADService.ViewBuildingModel>)serializer.GetValue(typeof(System.Collections.Generic.List<RevitPlugin.CADService.ViewBuildingModel>), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        public BuildingStatus GetBuildingStatus(int buildingId)
        {
            var doc = SendCommandXml(NewCommand("GetBuildingStatus").AddArgumentSimple("buildingId", buildingId));
            return (BuildingStatus)serializer.GetValue(typeof(BuildingStatus), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        /// <summary>
        /// buildingModelId is nullable and is passed through AddArgument, like the other optional
        /// model IDs in this client.
        /// </summary>
        public DrawingExportSettings GetDrawingExportSettings(int buildingId, int? buildingModelId)
        {
            var doc = SendCommandXml(NewCommand("GetDrawingExportSettings").AddArgumentSimple("buildingId", buildingId).AddArgument("buildingModelId", buildingModelId));
            return (DrawingExportSettings)serializer.GetValue(typeof(DrawingExportSettings), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        public ExportSettings GetExportSettings(int siteId, string documentEpisodeID, string filename, int buildingModelId)
        {
            // Unlike the drawing, level and restriction calls, buildingModelId here is a plain int
            // sent as a simple argument.
            var doc = SendCommandXml(NewCommand("GetExportSettings").AddArgumentSimple("siteId", siteId).AddArgumentSimple("documentEpisodeID", documentEpisodeID).AddArgumentSimple("filename", filename).AddArgumentSimple("buildingModelId", buildingModelId));
            return (ExportSettings)serializer.GetValue(typeof(ExportSettings), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        public LevelMapping GetLevels(int buildingId, int? buildingModelId)
        {
            var doc = SendCommandXml(NewCommand("GetLevels").AddArgumentSimple("buildingId", buildingId).AddArgument("buildingModelId", buildingModelId));
            return (LevelMapping)serializer.GetValue(typeof(LevelMapping), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        public DrawingModelData GetModelFromDrawing(int siteId, string drawingExternalId)
        {
            // Looks up model data by site and a drawing's external ID.
            var doc = SendCommandXml(NewCommand("GetModelFromDrawing").AddArgumentSimple("siteId", siteId).AddArgumentSimple("drawingExternalId", drawingExternalId));
            return (DrawingModelData)serializer.GetValue(typeof(DrawingModelData), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        public System.Collections.Generic.List<RevitPlugin.CADService.ViewBuilding> GetSiteBuildings(int siteId)
        {
            // Lists the buildings of one site.
            var doc = SendCommandXml(NewCommand("GetSiteBuildings").AddArgumentSimple("siteId", siteId));
            return (System.Collections.Generic.List<RevitPlugin.CADService.ViewBuilding>)serializer.GetValue(typeof(System.Collections.Generic.List<RevitPlugin.CADService.ViewBuilding>), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        public SiteRestrictions GetSiteRestrictions(int buildingId, int? buildingmodelid)
        {
            // The nullable model ID is sent under the lower-case argument name buildingmodelid.
            var doc = SendCommandXml(NewCommand("GetSiteRestrictions").AddArgumentSimple("buildingId", buildingId).AddArgument("buildingmodelid", buildingmodelid));
            return (SiteRestrictions)serializer.GetValue(typeof(SiteRestrictions), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        public System.Collections.Generic.List<RevitPlugin.CADService.ViewSite> GetUserSites()
        {
            // Sends only auth and program; the reply lists the user's sites.
            var doc = SendCommandXml(NewCommand("GetUserSites"));
            return (System.Collections.Generic.List<RevitPlugin.CADService.ViewSite>)serializer.GetValue(typeof(System.Collections.Generic.List<RevitPlugin.CADService.ViewSite>), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        public void LogError(string msg)
        {
            // The reply document is discarded.
            SendCommandXml(NewCommand("LogError").AddArgumentSimple("msg", msg));
        }


        public void LogFW(string msg)
        {
            // Like LogError, it sends one message and ignores the reply.
            SendCommandXml(NewCommand("LogFW").AddArgumentSimple("msg", msg));
        }


        public UploadResult Upload(System.Collections.Generic.List<LevelInfo> levels, System.Collections.Generic.List<FragmentInfo> fragments, System.Collections.Generic.List<string> deletedFragments, int buildingID, int? buildingModelID, bool surroundings, string modelName, string originalFileName, string externalID, string proxyUrl)
        {
            // Sends levels, fragments and the IDs of deleted fragments in one command, together
            // with the target building, an optional model ID, the names and the proxy URL. The
            // reply is read as an UploadResult.
            var doc = SendCommandXml(NewCommand("Upload").AddArgument("levels", levels).AddArgument("fragments", fragments).AddArgument("deletedFragments", deletedFragments).AddArgumentSimple("buildingID", buildingID).AddArgument("buildingModelID", buildingModelID).AddArgumentSimple("surroundings", surroundings).AddArgumentSimple("modelName", modelName).AddArgumentSimple("originalFileName", originalFileName).AddArgumentSimple("externalID", externalID).AddArgumentSimple("proxyUrl", proxyUrl));
            return (UploadResult)serializer.GetValue(typeof(UploadResult), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        public BuildingModelSelection ValidateBuildingModelSelection(int siteId, int buildingId, int? buildingModelId, string revitFileId, string filename)
        {
            // Sends the site, the building, an optional model, the Revit file ID and the file
            // name, and returns the service's answer as a BuildingModelSelection.
            var doc = SendCommandXml(NewCommand("ValidateBuildingModelSelection").AddArgumentSimple("siteId", siteId).AddArgumentSimple("buildingId", buildingId).AddArgument("buildingModelId", buildingModelId).AddArgumentSimple("revitFileId", revitFileId).AddArgumentSimple("filename", filename));
            return (BuildingModelSelection)serializer.GetValue(typeof(BuildingModelSelection), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }


        public void ValidateUser()
        {
            // Sends only auth and program; no value is read back.
            SendCommandXml(NewCommand("ValidateUser"));
        }


        public bool ValidateVersion(string clientversion)
        {
            // The reply's Value is cast to bool.
            var doc = SendCommandXml(NewCommand("ValidateVersion").AddArgumentSimple("clientversion", clientversion));
            return (bool)serializer.GetValue(typeof(bool), "Value", Calbedex.Shared.Xml.Serializer.GetDBNull(), doc, "Response");
        }
    }
}
