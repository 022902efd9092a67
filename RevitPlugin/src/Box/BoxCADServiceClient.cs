/*
 * Turns remote Box CAD service commands into typed method calls. Each public method starts from
 * NewCommand, which stamps every request with the auth token, project ID, CAD program and protocol
 * version held in the fields. The method then chains its own named arguments and sends the command
 * through the inherited SendCommandXml. Methods that return data read the "Value" entry under the
 * "Response" element of the reply via the inherited serializer and cast it to the expected type.
 * The fields are set once in the constructor, so one instance always talks for a single user,
 * project and program.
 */
using CalbedexShared.RPC;
using System.Collections.Generic;
using System.Xml.Linq;
using Calbedex.Shared.Xml;

namespace RevitPlugin.Box
{
    public class BoxCADServiceClient : BaseClient
    {
        /// <summary>
        /// Sent as the "auth" argument of every command built by NewCommand.
        /// </summary>
        protected string _auth;
        protected int _projectID;
        /// <summary>
        /// Sent as the "program" argument; subclasses fix it, as BoxService passes Revit.
        /// </summary>
        protected BoxCADServiceCADProgramEnum _program;
        /// <summary>
        /// Passed to every CommandBuilder as the command version; with no code here changing it, it
        /// stays 1.
        /// </summary>
        protected int _version = 1;

        /// <summary>
        /// The service URL goes to BaseClient; the other three values are kept for NewCommand.
        /// </summary>
        public BoxCADServiceClient(string auth, int projectID, BoxCADServiceCADProgramEnum program, string serviceurl) : base(serviceurl)
        {
            _auth = auth;
            _projectID = projectID;
            _program = program;
        }

        /// <summary>
        /// Returns the builder, so callers chain further AddArgument or AddArgumentSimple calls
        /// onto these three base arguments before sending.
        /// </summary>
        protected CommandBuilder NewCommand(string name)
        {
            var command = new CommandBuilder(name, _version);
            command.AddArgumentSimple("auth", _auth);
            command.AddArgumentSimple("projectID", _projectID);
            command.AddArgument("program", _program);
            return command;
        }

        public void BoxCADErrorReport(BoxCADErrorLogEntry logEntry)
        {
            // The reply XML is discarded; only the round trip matters here.
            SendCommandXml(NewCommand("BoxCADErrorReport").AddArgument("logEntry", logEntry));
        }

        public int CreateNewLogEntry(string message)
        {
            XElement xml = SendCommandXml(NewCommand("CreateNewLogEntry").AddArgumentSimple("message", message));

            // The unboxing cast assumes the serializer hands back a boxed int for "Value"; any
            // other result makes the cast throw.
            return (int)serializer.GetValue(typeof(int), "Value", Serializer.GetDBNull(), xml, "Response");
        }

        public void DeleteFiles(List<string> drawingExternalIDs, int buildingModelBaseID)
        {
            SendCommandXml(NewCommand("DeleteFiles").AddArgument("drawingExternalIDs", drawingExternalIDs).AddArgumentSimple("buildingModelBaseID", buildingModelBaseID));
        }

        public BoxCommentProjectSetting GetBoxCommentInitialProjects(string userGuid)
        {
            XElement xml = SendCommandXml(NewCommand("GetBoxCommentInitialProjects").AddArgumentSimple("userGuid", userGuid));

            return (BoxCommentProjectSetting)serializer.GetValue(typeof(BoxCommentProjectSetting), "Value", Serializer.GetDBNull(), xml, "Response");
        }

        public BoxCommentProjectSetting GetBoxCommentProject(int projectID)
        {
            // The explicit projectID argument is added after the one NewCommand already put on the
            // command from the constructor.
            XElement xml = SendCommandXml(NewCommand("GetBoxCommentProject").AddArgumentSimple("projectID", projectID));

            return (BoxCommentProjectSetting)serializer.GetValue(typeof(BoxCommentProjectSetting), "Value", Serializer.GetDBNull(), xml, "Response");
        }

        public List<BoxCADFile> GetFiles(List<KeyValueStringString> drawingExtenalAndName, bool include3DFile, string modelName, int? buildingModelID, int buildingBaseID)
        {
            // GetUploadData2 sends the same five arguments; only the type read back from the
            // response differs.
            XElement xml = SendCommandXml(NewCommand("GetFiles").AddArgument("drawingExtenalAndName", drawingExtenalAndName).AddArgumentSimple("include3DFile", include3DFile).AddArgumentSimple("modelName", modelName).AddArgument("buildingModelID", buildingModelID).AddArgumentSimple("buildingBaseID", buildingBaseID));

            return (List<BoxCADFile>)serializer.GetValue(typeof(List<BoxCADFile>), "Value", Serializer.GetDBNull(), xml, "Response");
        }

        public BoxCADSettings GetSettingsFromSiteRightID(int adminSiteRightID, int? buildingModelID)
        {
            XElement xml = SendCommandXml(NewCommand("GetSettingsFromSiteRightID").AddArgumentSimple("adminSiteRightID", adminSiteRightID).AddArgument("buildingModelID", buildingModelID));

            return (BoxCADSettings)serializer.GetValue(typeof(BoxCADSettings), "Value", Serializer.GetDBNull(), xml, "Response");
        }

        public BoxCADUploadData GetUploadData2(List<KeyValueStringString> drawingExtenalAndName, bool include3DFile, string modelName, int? buildingModelID, int buildingBaseID)
        {
            XElement xml = SendCommandXml(NewCommand("GetUploadData2").AddArgument("drawingExtenalAndName", drawingExtenalAndName).AddArgumentSimple("include3DFile", include3DFile).AddArgumentSimple("modelName", modelName).AddArgument("buildingModelID", buildingModelID).AddArgumentSimple("buildingBaseID", buildingBaseID));

            return (BoxCADUploadData)serializer.GetValue(typeof(BoxCADUploadData), "Value", Serializer.GetDBNull(), xml, "Response");
        }

        public void UploadFile(byte[] data, BoxUploadMetaData properties, long modified, string drawingExternalID, int? drawingID, int buildingModelID, int buildingModelBaseID)
        {
            // The whole file content travels as a byte array argument inside the command, so its
            // size is bounded by what one request can carry.
            SendCommandXml(NewCommand("UploadFile").AddArgument("data", data).AddArgument("properties", properties).AddArgumentSimple("modified", modified).AddArgumentSimple("drawingExternalID", drawingExternalID).AddArgument("drawingID", drawingID).AddArgumentSimple("buildingModelID", buildingModelID).AddArgumentSimple("buildingModelBaseID", buildingModelBaseID));
        }

        public List<string> ValidateFiles(List<BoxCADFile> files, List<string> deletedDrawingExternalIDs, int? packageID)
        {
            XElement xml = SendCommandXml(NewCommand("ValidateFiles").AddArgument("files", files).AddArgument("deletedDrawingExternalIDs", deletedDrawingExternalIDs).AddArgument("packageID", packageID));

            // The service replies with a list of strings, which this method returns as is.
            return (List<string>)serializer.GetValue(typeof(List<string>), "Value", Serializer.GetDBNull(), xml, "Response");
        }
    }
}
