// Stand-in for the four remote services the add-in and the login library talk to: the CAD
// service (CAD.aspx), the Box service (BoxCADService.aspx), the user service (service.aspx) and
// the binary upload service (BinaryUpload.aspx). One HttpListener on 127.0.0.1 answers them all,
// by the last segment of the path, so every URL of EndPoints works with its host replaced. It keeps
// everything in memory, seeded from data.xml: users (salt, hash count and password hash as
// Login computes them), sites, buildings, models and Box projects. Uploads, selections, Box files
// and comment projects are stored and returned by later calls. The external sign-in page is
// /externallogin. Start: ServiceStandIn.exe <port> [data.xml] (Program.cs), or Start(port) in-process.
// Wire format (CalbedexShared.RPC.BaseClient): a posted <Command Name Version> with one element per
// argument, answered by <Response> with Result, Message and Value (or the reply's members).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ServiceStandIn
{
    public class StandInServer
    {
        /// <summary>
        /// A result code other than Success, sent back with its message
        /// </summary>
        class Fault : Exception
        {
            public readonly string Code;

            public Fault(string code, string message) : base(message)
            {
                Code = code;
            }
        }

        class PendingLogin
        {
            public string Auth;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
        }

        readonly XElement data;
        readonly object sync = new object();
        readonly Dictionary<string, PendingLogin> pendingLogins = new Dictionary<string, PendingLogin>();
        readonly Dictionary<string, byte[]> slots = new Dictionary<string, byte[]>();
        readonly Dictionary<string, string> slotSites = new Dictionary<string, string>();
        readonly Dictionary<string, XElement> selections = new Dictionary<string, XElement>();
        HttpListener listener;
        int nextID = 100000;

        /// <summary>
        /// How long AwaitAuthFromTemporarySessionToken waits for the browser sign-in
        /// </summary>
        public TimeSpan ExternalLoginWait = TimeSpan.FromSeconds(30);

        public string BaseUrl { get; private set; }

        public StandInServer(string dataFile)
        {
            data = XElement.Load(dataFile);
        }

        public void Start(int port)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            listener = new HttpListener();
            listener.Prefixes.Add(BaseUrl);
            listener.Start();
            listener.BeginGetContext(Accept, null);
        }

        void Accept(IAsyncResult result)
        {
            try
            {
                HttpListenerContext context = listener.EndGetContext(result);
                listener.BeginGetContext(Accept, null);
                Answer(context);
            }
            catch (Exception)
            {
                // Stop closed the listener.
            }
        }

        public void Stop()
        {
            listener.Close();
        }

        void Answer(HttpListenerContext context)
        {
            string reply;
            string contentType = "text/xml; charset=utf-8";
            try
            {
                string service = context.Request.Url.Segments.Last().ToLowerInvariant();
                if (service == "externallogin")
                {
                    reply = ExternalLoginPage(context.Request);
                    contentType = "text/html; charset=utf-8";
                }
                else
                {
                    XElement command;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        command = XElement.Parse(reader.ReadToEnd());
                    reply = Execute(service, command).ToString(SaveOptions.DisableFormatting);
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 400;
                reply = e.Message;
                contentType = "text/plain";
            }
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(reply);
                context.Response.KeepAlive = false;
                context.Response.ContentType = contentType;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The caller went away, or Stop closed the listener meanwhile.
            }
        }

        XElement Execute(string service, XElement command)
        {
            string name = (string)command.Attribute("Name");
            var response = new XElement("Response", V("Result", "Success"), V("Message", ""));
            try
            {
                object[] members;
                if (service == "service.aspx")
                    members = UserCommand(name, command);
                else if (service == "binaryupload.aspx")
                    members = new object[] { "Value", UploadCommand(name, command) };
                else if (service == "cad.aspx")
                    members = new object[] { "Value", CadCommand(name, command, ServiceUser(command)) };
                else if (service == "boxcadservice.aspx")
                    members = new object[] { "Value", BoxCommand(name, command, ServiceUser(command)) };
                else
                    throw new Fault("InvalidInput", "No service at " + service);
                for (int i = 0; i < members.Length; i += 2)
                    response.Add(V((string)members[i], members[i + 1]));
            }
            catch (Fault f)
            {
                response = new XElement("Response", V("Result", f.Code), V("Message", f.Message));
            }
            return response;
        }

        #region Values

        /// <summary>
        /// One value as BaseClient's serializer reads it; an XElement gives its content
        /// </summary>
        static XElement V(string name, object value)
        {
            var element = new XElement(name);
            if (value == null)
                element.SetAttributeValue("Null", "true");
            else if (value is XElement)
                element.Add(((XElement)value).Attributes(), ((XElement)value).Nodes());
            else if (value is bool)
                element.Value = (bool)value ? "true" : "false";
            else if (value is DateTime)
                element.Value = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            else if (value is byte[])
                element.Value = Convert.ToBase64String((byte[])value);
            else if (value is System.Collections.IEnumerable && !(value is string))
                foreach (object item in (System.Collections.IEnumerable)value)
                    element.Add(V("Item", item));
            else
                element.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            return element;
        }

        /// <summary>
        /// A contract from alternating member names and values
        /// </summary>
        static XElement Obj(params object[] members)
        {
            var element = new XElement("Obj");
            for (int i = 0; i < members.Length; i += 2)
                element.Add(V((string)members[i], members[i + 1]));
            return element;
        }

        /// <summary>
        /// A contract from the attributes of a stored record; attributes it lacks stay unset
        /// </summary>
        static XElement Pick(XElement record, string members)
        {
            var element = new XElement("Obj");
            foreach (string member in members.Split(' '))
                if (record.Attribute(member) != null)
                    element.Add(V(member, (string)record.Attribute(member)));
            return element;
        }

        static XElement Arg(XElement command, string name)
        {
            XElement arg = command.Elements(name).LastOrDefault();
            return arg == null || (string)arg.Attribute("Null") == "true" ? null : arg;
        }

        static string Str(XElement command, string name)
        {
            return (string)Arg(command, name);
        }

        static int? Int(XElement command, string name)
        {
            return (int?)Arg(command, name);
        }

        static List<XElement> Items(XElement list)
        {
            return list == null ? new List<XElement>() : list.Elements("Item").ToList();
        }

        static List<string> Words(XElement record, string attribute)
        {
            return ((string)record.Attribute(attribute) ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        int NewID()
        {
            return Interlocked.Increment(ref nextID);
        }

        #endregion

        #region User service

        static string Hash(string value, int count = 1)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(value);
                for (int i = 0; i < count; i++)
                    bytes = sha.ComputeHash(bytes);
                return Convert.ToBase64String(bytes);
            }
        }

        XElement FindUser(string email)
        {
            return data.Elements("User").FirstOrDefault(u => string.Equals((string)u.Attribute("EMail"), email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// auth = email:Hash(PasswordHash + Salt), or email:superid:Hash(super's PasswordHash + Salt)
        /// </summary>
        XElement Authenticate(string auth, out XElement superAdmin)
        {
            superAdmin = null;
            string[] parts = (auth ?? "").Split(':');
            XElement user = FindUser(parts[0]);
            if (parts.Length < 2 || user == null)
                throw new Fault("UnknownUser", "Unknown user");
            XElement signer = user;
            if (parts.Length == 3)
            {
                signer = superAdmin = FindUser(parts[1]);
                if (signer == null || (bool?)signer.Attribute("SuperAdmin") != true)
                    throw new Fault("UnknownUser", "Unknown super user");
            }
            if (parts.Last() != Hash((string)signer.Attribute("PasswordHash") + (string)user.Attribute("Salt"), 1))
                throw new Fault("WrongPassword", "Wrong password");
            if ((bool?)user.Attribute("IsValidated") != true)
                throw new Fault("NotValidated", "Validation required");
            return user;
        }

        static XElement ViewUser(XElement user)
        {
            return user == null ? null : Pick(user, "ID RealmID Guid EMail Login Created Changed FirstName LastName Phone Company Language Newsletter SSORights IsValidated IsActive IsDeleted");
        }

        object[] UserCommand(string name, XElement command)
        {
            XElement superAdmin;
            string email = Str(command, "email");
            switch (name)
            {
                case "GetSalt":
                    {
                        XElement user = FindUser(email);
                        // An unknown address gets a steady made-up salt, so the reply does not tell
                        // who has an account; GetUser then answers UnknownUser.
                        if (user == null)
                            return new object[] { "ProtocolVersion", 1, "HashCount", 1000, "Salt", Hash("salt:" + email), "NotValidated", false };
                        return new object[] { "ProtocolVersion", 1, "HashCount", (int)user.Attribute("HashCount"), "Salt", (string)user.Attribute("Salt"), "NotValidated", (bool?)user.Attribute("IsValidated") != true };
                    }
                case "GetUser":
                    return new object[] { "User", ViewUser(Authenticate(Str(command, "auth"), out superAdmin)) };
                case "GetUserFromAuth":
                    {
                        string auth = Str(command, "auth");
                        XElement user = Authenticate(auth, out superAdmin);
                        return new object[] { "User", ViewUser(user), "MetaData", Obj("SuperAdminUser", ViewUser(superAdmin)), "Auth", auth };
                    }
                case "GetLoginOptions":
                    {
                        XElement user = FindUser(email) ?? new XElement("User");
                        List<string> modes = Words(user, "LoginModes");
                        return new object[] { "Value", Obj("Modes", modes.Count > 0 ? modes : new List<string> { "Password" }, "ExternalLoginButtonText", (string)user.Attribute("ExternalLoginButtonText")) };
                    }
                case "GetExternalLoginRedirect":
                    {
                        string token = Guid.NewGuid().ToString("N");
                        lock (sync)
                            pendingLogins[token] = new PendingLogin();
                        // login_hint stays last: UserLogin swaps the address after it.
                        return new object[] { "Value", Obj("ExternalLoginRedirectUrl", BaseUrl + "externallogin?token=" + token + "&login_hint=" + email, "TemporarySessionToken", token) };
                    }
                case "AwaitAuthFromTemporarySessionToken":
                    {
                        PendingLogin pending;
                        lock (sync)
                            pendingLogins.TryGetValue(Str(command, "tempSessionToken") ?? "", out pending);
                        if (pending == null || !pending.Done.WaitOne(ExternalLoginWait))
                            throw new Fault("TokenFail", "No sign-in for this session");
                        return new object[] { "Auth", pending.Auth };
                    }
                case "RequestResetPassword":
                case "ResendValidation":
                    if (FindUser(email) == null)
                        throw new Fault("UnknownUser", "Unknown user");
                    Console.WriteLine("{0}: mail to {1} (not sent by the stand-in)", name, email);
                    return new object[0];
            }
            throw new Fault("Fail", "Unknown command " + name);
        }

        /// <summary>
        /// The browser page of the external sign-in: a password form for the hinted address
        /// </summary>
        string ExternalLoginPage(HttpListenerRequest request)
        {
            string token = request.QueryString["token"];
            string email = request.QueryString["login_hint"];
            string message = "";
            if (request.HttpMethod == "POST")
            {
                string body;
                using (var reader = new StreamReader(request.InputStream))
                    body = reader.ReadToEnd();
                var form = System.Web.HttpUtility.ParseQueryString(body);
                PendingLogin pending;
                lock (sync)
                    pendingLogins.TryGetValue(token ?? "", out pending);
                XElement user = FindUser(email);
                string auth = user == null ? null : email + ":" + Hash(Hash(form["password"] + (string)user.Attribute("Salt"), (int)user.Attribute("HashCount")) + (string)user.Attribute("Salt"), 1);
                try
                {
                    XElement superAdmin;
                    Authenticate(auth, out superAdmin);
                    if (pending == null)
                        return "<html><body>This sign-in has expired.</body></html>";
                    pending.Auth = auth;
                    pending.Done.Set();
                    return "<html><body>Signed in. You can close this window.</body></html>";
                }
                catch (Fault f)
                {
                    message = f.Message;
                }
            }
            return "<html><body><form method=\"post\"><p>" + WebUtility.HtmlEncode(email) + "</p><p>" + WebUtility.HtmlEncode(message) +
                "</p><input type=\"password\" name=\"password\"/><input type=\"submit\" value=\"Sign in\"/></form></body></html>";
        }

        #endregion

        #region CAD service

        /// <summary>
        /// The user behind the auth argument of a CAD or Box call
        /// </summary>
        XElement ServiceUser(XElement command)
        {
            try
            {
                XElement superAdmin;
                return Authenticate(Str(command, "auth"), out superAdmin);
            }
            catch (Fault f)
            {
                throw new Fault("UnknownAuthentication", f.Message);
            }
        }

        IEnumerable<XElement> Sites(XElement user)
        {
            return data.Elements("Site").Where(s => Words(s, "Users").Contains((string)user.Attribute("EMail"), StringComparer.OrdinalIgnoreCase));
        }

        XElement Site(XElement user, int? siteID)
        {
            XElement site = Sites(user).FirstOrDefault(s => (int)s.Attribute("ID") == siteID);
            if (site == null)
                throw new Fault("InvalidInput", "Unknown site " + siteID);
            return site;
        }

        XElement Building(XElement user, int? buildingID)
        {
            XElement building = Sites(user).Elements("Building").FirstOrDefault(b => (int)b.Attribute("ID") == buildingID);
            if (building == null)
                throw new Fault("InvalidInput", "Unknown building " + buildingID);
            return building;
        }

        /// <summary>
        /// The given model of the building, or its latest one when modelID is null; none for model
        /// id 0, a model still to be made
        /// </summary>
        static XElement Model(XElement building, int? modelID)
        {
            if (modelID == null)
                return building.Elements("Model").LastOrDefault();
            XElement model = building.Elements("Model").FirstOrDefault(m => (int)m.Attribute("ID") == modelID);
            if (model == null && modelID != 0)
                throw new Fault("InvalidInput", "Unknown building model " + modelID);
            return model;
        }

        static XElement ViewFragment(XElement fragment)
        {
            return Pick(fragment, "FileName ExternalID GeometrySelection BoundingVolume UploadedDate IsMainFile PackagePath SheetName DrawingExternalID");
        }

        static XElement ViewBuildingModel(XElement model)
        {
            if (model == null)
                return null;
            XElement result = Pick(model, "ID Name ExternalID Surroundings FileName UploadedDate");
            result.Add(V("BuildingID", (string)model.Parent.Attribute("ID")));
            XElement main = model.Elements("Fragment").FirstOrDefault(f => (bool?)f.Attribute("IsMainFile") == true);
            result.Add(V("MainUpload", main == null ? null : ViewFragment(main)));
            return result;
        }

        object CadCommand(string name, XElement command, XElement user)
        {
            lock (sync)
            {
                switch (name)
                {
                    case "ValidateUser":
                        return null;
                    case "ValidateVersion":
                        return new Version(Str(command, "clientversion")) >= new Version((string)data.Attribute("MinClientVersion"));
                    case "LogError":
                    case "LogFW":
                        Console.WriteLine(name + " " + user.Attribute("EMail").Value + ": " + Str(command, "msg"));
                        return null;
                    case "GetUserSites":
                        return Sites(user).Select(s =>
                        {
                            XElement site = Pick(s, "ID Name AdminSiteRightsID ProxyUrl");
                            site.Add(V("Applications", Words(s, "Applications")));
                            return site;
                        }).ToList();
                    case "GetSiteBuildings":
                        return Site(user, Int(command, "siteId")).Elements("Building").Select(b =>
                        {
                            XElement building = Pick(b, "BaseID Name CachePath");
                            building.Add(V("BuildingID", (string)b.Attribute("ID")));
                            return building;
                        }).ToList();
                    case "GetBuildingModels":
                        return Building(user, Int(command, "buildingId")).Elements("Model").Select(ViewBuildingModel).ToList();
                    case "GetBuildingStatus":
                        {
                            XElement building = Building(user, Int(command, "buildingId"));
                            bool hasModels = building.Elements("Model").Any();
                            return Obj("Name", (string)building.Attribute("Name"), "Status", hasModels ? "Ready" : "Empty", "StatusDetail", "",
                                "PropertiesReady", hasModels, "SiteRightsID", (string)building.Parent.Attribute("AdminSiteRightsID"));
                        }
                    case "GetDrawingExportSettings":
                        {
                            XElement model = Model(Building(user, Int(command, "buildingId")), Int(command, "buildingModelId"));
                            List<XElement> fragments = model == null ? new List<XElement>() : model.Elements("Fragment").Where(f => (bool?)f.Attribute("IsMainFile") != true).ToList();
                            return Obj("BuildingModel", ViewBuildingModel(model),
                                "Sheets", fragments.Where(f => f.Attribute("SheetName") != null).Select(ViewFragment).ToList(),
                                "Views", fragments.Where(f => f.Attribute("SheetName") == null).Select(ViewFragment).ToList());
                        }
                    case "GetLevels":
                        {
                            XElement model = Model(Building(user, Int(command, "buildingId")), Int(command, "buildingModelId"));
                            List<XElement> levels = model == null ? new List<XElement>() : model.Elements("Level").ToList();
                            return Obj("Levels", levels.Select(l => Pick(l, "Name ExternalID Elevation DefaultDrawingName DefaultDrawingExternalID UserType")).ToList(),
                                "ElevationMappings", levels.Where(l => l.Attribute("Elevation") != null).Select(l => Pick(l, "Elevation ExternalID")).ToList());
                        }
                    case "GetModelFromDrawing":
                        {
                            string drawing = Str(command, "drawingExternalId");
                            XElement fragment = Site(user, Int(command, "siteId")).Elements("Building").Elements("Model").Elements("Fragment")
                                .LastOrDefault(f => (string)f.Attribute("DrawingExternalID") == drawing || (string)f.Attribute("ExternalID") == drawing);
                            return fragment == null ? null : Obj("BuildingModel", ViewBuildingModel(fragment.Parent), "FragmentExternalID", (string)fragment.Attribute("ExternalID"));
                        }
                    case "GetSiteRestrictions":
                        {
                            XElement building = Building(user, Int(command, "buildingId"));
                            XElement site = building.Parent;
                            XElement model = Model(building, Int(command, "buildingmodelid"));
                            List<XElement> fragments = site.Elements("Building").Elements("Model").Elements("Fragment").ToList();
                            return Obj("MaxBuildingPolygons", (string)site.Attribute("MaxBuildingPolygons"),
                                "UsedBuildingPolygons", building.Elements("Model").Elements("Fragment").Sum(f => (int?)f.Attribute("PolygonCount") ?? 0),
                                "MaxDrawings", (string)site.Attribute("MaxDrawings"), "UsedDrawings", fragments.Count(f => f.Attribute("DrawingExternalID") != null),
                                "HasElements", building.Elements("Model").Any(), "Surroundings", model != null && (bool?)model.Attribute("Surroundings") == true,
                                "LevelsAllowed", (bool?)site.Attribute("LevelsAllowed") == true);
                        }
                    case "GetExportSettings":
                        return ExportSettings(user, command);
                    case "ValidateBuildingModelSelection":
                        {
                            XElement building = Building(user, Int(command, "buildingId"));
                            if ((int)building.Parent.Attribute("ID") != Int(command, "siteId"))
                                throw new Fault("InvalidInput", "The building is not on this site");
                            int? modelID = Int(command, "buildingModelId");
                            XElement model = modelID == null ? null : Model(building, modelID);
                            string filename = Str(command, "filename");
                            selections[Str(command, "revitFileId") ?? ""] = new XElement("Selection", new XAttribute("Site", building.Parent.Attribute("ID").Value),
                                new XAttribute("Building", building.Attribute("ID").Value), new XAttribute("Model", modelID ?? 0));
                            bool otherFile = model != null && model.Attribute("FileName") != null && (string)model.Attribute("FileName") != filename;
                            return Obj("BuildingModelExternalId", model == null ? null : (string)model.Attribute("ExternalID"), "ShowMsgBox", otherFile,
                                "DisplayMessage", otherFile ? "The model " + model.Attribute("Name").Value + " was uploaded from " + model.Attribute("FileName").Value + ". Overwrite it with " + filename + "?" : "",
                                "Title", otherFile ? "Overwrite model" : "");
                        }
                    case "CreateUploadSlots":
                        {
                            string siteID = Site(user, Int(command, "siteID")).Attribute("ID").Value;
                            var guids = new List<string>();
                            for (int i = 0; i < Int(command, "slots"); i++)
                            {
                                string guid = Guid.NewGuid().ToString();
                                slots[guid] = null;
                                slotSites[guid] = siteID;
                                guids.Add(guid);
                            }
                            return guids;
                        }
                    case "Upload":
                        return Upload(user, command);
                }
            }
            throw new Fault("InvalidInput", "Unknown command " + name);
        }

        XElement ExportSettings(XElement user, XElement command)
        {
            int siteID = Int(command, "siteId") ?? 0;
            int modelID = Int(command, "buildingModelId") ?? 0;
            string filename = Str(command, "filename");
            XElement model = null;
            XElement selection;
            if (modelID != 0)
                model = Sites(user).Elements("Building").Elements("Model").FirstOrDefault(m => (int)m.Attribute("ID") == modelID);
            else if (selections.TryGetValue(Str(command, "documentEpisodeID") ?? "", out selection) && (siteID == 0 || (int)selection.Attribute("Site") == siteID))
                model = Sites(user).Elements("Building").Where(b => (int)b.Attribute("ID") == (int)selection.Attribute("Building")).Elements("Model")
                    .FirstOrDefault(m => (int)m.Attribute("ID") == (int)selection.Attribute("Model"));
            else
                model = Sites(user).Where(s => siteID == 0 || (int)s.Attribute("ID") == siteID).Elements("Building").Elements("Model")
                    .LastOrDefault(m => filename != null && (string)m.Attribute("FileName") == filename);
            if (model == null)
                return Obj("SelectedSiteID", siteID, "SelectedBuildingID", 0, "SelectedModelID", 0, "ModelConflictMessage", "");
            XElement building = model.Parent;
            bool otherFile = model.Attribute("FileName") != null && (string)model.Attribute("FileName") != filename;
            return Obj("SelectedSiteID", building.Parent.Attribute("ID").Value, "SelectedBuildingID", building.Attribute("ID").Value, "SelectedBuildingName", building.Attribute("Name").Value,
                "SelectedModelID", model.Attribute("ID").Value, "SelectedModelName", model.Attribute("Name").Value,
                "ModelConflictMessage", otherFile ? "The model " + model.Attribute("Name").Value + " was uploaded from " + model.Attribute("FileName").Value : "");
        }

        XElement Upload(XElement user, XElement command)
        {
            XElement building = Building(user, Int(command, "buildingID"));
            XElement site = building.Parent;
            int? modelID = Int(command, "buildingModelID");
            XElement model = modelID == null ? null : Model(building, modelID);
            List<XElement> fragments = Items(Arg(command, "fragments"));
            var deleted = Items(Arg(command, "deletedFragments")).Select(d => d.Value).ToList();
            var payloads = new Dictionary<XElement, byte[]>();
            foreach (XElement fragment in fragments)
            {
                string payload = (string)Arg(fragment, "PayloadGuid");
                byte[] bytes = null;
                if (payload != null && (!slots.TryGetValue(payload, out bytes) || bytes == null || slotSites[payload] != site.Attribute("ID").Value))
                    throw new Fault("InvalidInput", "Nothing was uploaded to slot " + payload);
                XElement fileData = Arg(fragment, "FileData");
                payloads[fragment] = bytes ?? (fileData == null ? new byte[0] : Convert.FromBase64String(fileData.Value));
            }
            int drawings = site.Elements("Building").Elements("Model").Where(m => m != model).Elements("Fragment").Count(f => f.Attribute("DrawingExternalID") != null)
                + fragments.Count(f => Arg(f, "Drawing") != null);
            if (site.Attribute("MaxDrawings") != null && drawings > (int)site.Attribute("MaxDrawings"))
                throw new Fault("InvalidUserInput", "The site allows " + site.Attribute("MaxDrawings").Value + " drawings; this upload would make " + drawings);

            string now = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            if (model == null)
            {
                model = new XElement("Model", new XAttribute("ID", NewID()));
                building.Add(model);
                // Selections of this building's model still to be made now name the new model.
                foreach (XElement selection in selections.Values.Where(v => (string)v.Attribute("Building") == building.Attribute("ID").Value && (int)v.Attribute("Model") == 0))
                    selection.SetAttributeValue("Model", model.Attribute("ID").Value);
            }
            model.SetAttributeValue("Name", Str(command, "modelName") ?? "");
            model.SetAttributeValue("ExternalID", Str(command, "externalID"));
            model.SetAttributeValue("Surroundings", Str(command, "surroundings"));
            model.SetAttributeValue("FileName", Str(command, "originalFileName"));
            model.SetAttributeValue("UploadedDate", now);
            model.SetAttributeValue("ProxyUrl", Str(command, "proxyUrl"));
            model.Elements("Fragment").Where(f => deleted.Contains((string)f.Attribute("ExternalID")) || deleted.Contains((string)f.Attribute("DrawingExternalID"))).Remove();

            var result = new List<XElement>();
            foreach (XElement fragment in fragments)
            {
                string fileID = Str(fragment, "FileID");
                XElement drawing = Arg(fragment, "Drawing");
                model.Elements("Fragment").Where(f => (string)f.Attribute("ExternalID") == fileID).Remove();
                var stored = new XElement("Fragment", new XAttribute("FileName", fileID), new XAttribute("ExternalID", fileID), new XAttribute("UploadedDate", now),
                    new XAttribute("IsMainFile", Str(fragment, "IsMainFile") ?? "false"), new XAttribute("PackagePath", ""), new XAttribute("Size", payloads[fragment].Length));
                foreach (string member in new[] { "GeometrySelection", "BoundingVolume", "RoomCount", "PolygonCount" })
                    stored.SetAttributeValue(member, Str(fragment, member));
                // The main file is listed under the file name the upload call is given.
                if (Str(fragment, "IsMainFile") == "true")
                    stored.SetAttributeValue("FileName", Str(command, "originalFileName"));
                if (drawing != null)
                {
                    int id = NewID();
                    stored.SetAttributeValue("DrawingExternalID", Str(drawing, "ExternalID"));
                    stored.SetAttributeValue("DrawingName", Str(drawing, "Name"));
                    stored.SetAttributeValue("DrawingID", id);
                    if (Str(drawing, "Type") == "Sheet" || Str(drawing, "Type") == "30")
                        stored.SetAttributeValue("SheetName", Str(drawing, "Name"));
                    result.Add(Obj("ExternalID", Str(drawing, "ExternalID"), "ID", id));
                }
                model.Add(stored);
            }
            model.Elements("Level").Remove();
            foreach (XElement level in Items(Arg(command, "levels")))
            {
                string drawingID = Str(level, "DefaultDrawingExternalID");
                XElement defaultDrawing = model.Elements("Fragment").FirstOrDefault(f => drawingID != null && (string)f.Attribute("DrawingExternalID") == drawingID);
                var stored = new XElement("Level");
                foreach (string member in new[] { "Name", "ExternalID", "Elevation", "DefaultDrawingExternalID", "UserType" })
                    stored.SetAttributeValue(member, Str(level, member));
                stored.SetAttributeValue("DefaultDrawingName", (string)defaultDrawing?.Attribute("DrawingName"));
                model.Add(stored);
            }
            return Obj("BuildingModelBaseID", building.Attribute("BaseID").Value, "BuildingModelID", model.Attribute("ID").Value, "Drawings", result);
        }

        #endregion

        #region Upload service

        object UploadCommand(string name, XElement command)
        {
            if (name != "Upload")
                throw new Fault("InvalidInput", "Unknown command " + name);
            string slot = Str(command, "slotGuid") ?? "";
            XElement fileData = Arg(command, "fileData");
            lock (sync)
            {
                if (!slots.ContainsKey(slot) || slots[slot] != null)
                    throw new Fault("InvalidInput", "Unknown or used upload slot " + slot);
                if (fileData == null || string.IsNullOrEmpty(Str(command, "filename")))
                    throw new Fault("InvalidInput", "No file");
                slots[slot] = Convert.FromBase64String(fileData.Value);
            }
            return null;
        }

        #endregion

        #region Box service

        object BoxCommand(string name, XElement command, XElement user)
        {
            lock (sync)
            {
                // The first projectID is the client's own; GetBoxCommentProject adds the one it asks for after it.
                int? projectID = (int?)command.Elements("projectID").FirstOrDefault();
                XElement project = data.Elements("BoxProject").FirstOrDefault(p => (int)p.Attribute("ID") == projectID);
                switch (name)
                {
                    case "BoxCADErrorReport":
                        Console.WriteLine("BoxCADErrorReport " + Arg(command, "logEntry"));
                        return null;
                    case "CreateNewLogEntry":
                        {
                            int id = NewID();
                            Console.WriteLine("Log " + id + " " + Str(command, "message"));
                            return id;
                        }
                    case "GetBoxCommentInitialProjects":
                        {
                            XElement owner = data.Elements("User").FirstOrDefault(u => (string)u.Attribute("Guid") == Str(command, "userGuid"));
                            if (owner != user)
                                throw new Fault("InvalidUserInput", "The user does not match the sign-in");
                            return CommentProject(user, (int?)user.Attribute("CommentProject"));
                        }
                    case "GetBoxCommentProject":
                        {
                            int? id = Int(command, "projectID");
                            XElement result = CommentProject(user, id);
                            if (result == null)
                                throw new Fault("InvalidUserInput", "No Box project " + id + " for this user");
                            user.SetAttributeValue("CommentProject", id);
                            return result;
                        }
                    case "GetSettingsFromSiteRightID":
                        {
                            string rights = Str(command, "adminSiteRightID");
                            XElement site = Sites(user).FirstOrDefault(s => (string)s.Attribute("AdminSiteRightsID") == rights);
                            if (site == null)
                                throw new Fault("InvalidUserInput", "No site with rights " + rights + " for this user");
                            XElement box = data.Elements("BoxProject").FirstOrDefault(p => (string)p.Attribute("SiteRightID") == rights);
                            if (box == null)
                                return Obj("ProjectID", 0, "HasBoxPage", false, "AllowedDrawingExtension", new List<string>(), "AllowedModelExtension", new List<string>());
                            XElement settings = Pick(box, "HasBoxPage UploadAllHiddden BoxUploadRequired ShowUploadLogTextBox ShowPackages");
                            settings.Add(V("ProjectID", (string)box.Attribute("ID")), V("AllowedDrawingExtension", Words(box, "AllowedDrawingExtension")), V("AllowedModelExtension", Words(box, "AllowedModelExtension")));
                            return settings;
                        }
                }
                if (project == null || !Sites(user).Any(s => (string)s.Attribute("AdminSiteRightsID") == (string)project.Attribute("SiteRightID")))
                    throw new Fault("InvalidUserInput", "No Box project " + projectID + " for this user");
                switch (name)
                {
                    case "GetFiles":
                        return Files(project, command);
                    case "GetUploadData2":
                        {
                            XElement result = Pick(project, "ShowStatusColumn PackageRequired");
                            result.Add(V("Columns", project.Elements("Column").Select(c =>
                            {
                                XElement column = Pick(c, "PropertyDefinitionMasterID Name ValueType ColumnWidth");
                                column.Add(V("Types", Words(c, "Types")));
                                return column;
                            }).ToList()));
                            result.Add(V("Folders", project.Elements("Folder").Select(f => Pick(f, "ID Name ParentID HasWritePermission")).ToList()));
                            result.Add(V("Files", Files(project, command)));
                            result.Add(V("PackageUploadItems", project.Elements("Package").Select(p => Obj("PackageID", (string)p.Attribute("ID"), "PackageName", (string)p.Attribute("Name"), "Description", (string)p.Attribute("Description"))).ToList()));
                            return result;
                        }
                    case "ValidateFiles":
                        return ValidateFiles(project, command);
                    case "UploadFile":
                        {
                            XElement properties = Arg(command, "properties");
                            if (properties == null)
                                throw new Fault("InvalidInput", "No file properties");
                            string drawing = Str(command, "drawingExternalID");
                            int? folderID = Int(properties, "FolderID");
                            XElement folder = project.Elements("Folder").FirstOrDefault(f => (int)f.Attribute("ID") == folderID);
                            if (folder == null || (bool?)folder.Attribute("HasWritePermission") != true)
                                throw new Fault("InvalidUserInput", "No write permission in folder " + folderID);
                            XElement file = project.Elements("File").FirstOrDefault(f => (string)f.Attribute("ExternalID") == drawing && (string)f.Attribute("BaseID") == Str(command, "buildingModelBaseID"));
                            if (file == null)
                            {
                                file = new XElement("File", new XAttribute("ExternalID", drawing), new XAttribute("BaseID", Str(command, "buildingModelBaseID")),
                                    new XAttribute("MasterID", Int(properties, "MasterID") ?? NewID()), new XAttribute("Version", 0));
                                project.Add(file);
                            }
                            file.SetAttributeValue("Version", (int)file.Attribute("Version") + 1);
                            file.SetAttributeValue("Name", Str(properties, "Filename"));
                            file.SetAttributeValue("FolderID", folderID);
                            file.SetAttributeValue("StatusID", Int(properties, "StatusCodeID"));
                            file.SetAttributeValue("Size", Arg(command, "data") == null ? 0 : Convert.FromBase64String(Arg(command, "data").Value).Length);
                            file.SetAttributeValue("Modified", Str(command, "modified"));
                            return null;
                        }
                    case "DeleteFiles":
                        {
                            var ids = Items(Arg(command, "drawingExternalIDs")).Select(i => i.Value).ToList();
                            project.Elements("File").Where(f => ids.Contains((string)f.Attribute("ExternalID")) && (string)f.Attribute("BaseID") == Str(command, "buildingModelBaseID")).Remove();
                            return null;
                        }
                }
            }
            throw new Fault("InvalidInput", "Unknown command " + name);
        }

        XElement CommentProject(XElement user, int? projectID)
        {
            XElement project = data.Elements("BoxProject").FirstOrDefault(p => (int)p.Attribute("ID") == projectID);
            XElement site = project == null ? null : Sites(user).FirstOrDefault(s => (string)s.Attribute("AdminSiteRightsID") == (string)project.Attribute("SiteRightID"));
            if (site == null)
                return null;
            return Obj("ProjectName", (string)project.Attribute("Name"), "ProjectID", projectID, "SiteRightID", (string)project.Attribute("SiteRightID"), "SiteID", (string)site.Attribute("ID"));
        }

        /// <summary>
        /// One Box file row per drawing (Key = drawing id, Value = name) and, when asked, the model
        /// </summary>
        List<XElement> Files(XElement project, XElement command)
        {
            string baseID = Str(command, "buildingBaseID");
            var drawings = Items(Arg(command, "drawingExtenalAndName")).Select(d => new { ID = Str(d, "Key"), Name = Str(d, "Value"), Model = false }).ToList();
            if (Str(command, "include3DFile") == "true")
                drawings.Add(new { ID = Str(command, "modelName"), Name = Str(command, "modelName"), Model = true });
            XElement defaultFolder = project.Elements("Folder").FirstOrDefault(f => (bool?)f.Attribute("HasWritePermission") == true);
            var statuses = project.Elements("Status").Select(s => Obj("Key", (string)s.Attribute("ID"), "Value", (string)s.Attribute("Name"))).ToList();
            return drawings.Select(d =>
            {
                XElement existing = project.Elements("File").FirstOrDefault(f => (string)f.Attribute("ExternalID") == d.ID && (string)f.Attribute("BaseID") == baseID);
                string extension = Words(project, d.Model ? "AllowedModelExtension" : "AllowedDrawingExtension").FirstOrDefault() ?? "";
                int? folderID = (int?)existing?.Attribute("FolderID") ?? (int?)defaultFolder?.Attribute("ID");
                XElement folder = project.Elements("Folder").FirstOrDefault(f => (int)f.Attribute("ID") == folderID);
                return Obj("Name", d.Name + "." + extension, "ExistingBoxName", (string)existing?.Attribute("Name"), "ExternalID", d.ID,
                    "MasterID", (string)existing?.Attribute("MasterID"), "FolderID", folderID, "Version", (string)existing?.Attribute("Version") ?? "0",
                    "ModelFile", d.Model, "AssetTypeName", d.Model ? "Model" : "Drawing",
                    "Properties", project.Elements("Column").Select(c => Obj("PropertyDefinitionMasterID", (string)c.Attribute("PropertyDefinitionMasterID"),
                        "PropertyType", (string)c.Attribute("ValueType"), "DummyString", "", "DummyDateTime", null, "DropdownValues", Words(c, "DropdownValues"), "PropertyName", (string)c.Attribute("Name"))).ToList(),
                    "StatusCodeRequired", statuses.Count > 0, "SelectableStatusKeyValues", statuses, "SelectedStatusID", (string)existing?.Attribute("StatusID"),
                    "Path", folder == null ? "" : (string)folder.Attribute("Name"));
            }).ToList();
        }

        List<string> ValidateFiles(XElement project, XElement command)
        {
            var issues = new List<string>();
            if ((bool?)project.Attribute("PackageRequired") == true && Int(command, "packageID") == null)
                issues.Add("Choose a package for this upload.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XElement file in Items(Arg(command, "files")))
            {
                string fileName = Str(file, "Name") ?? "";
                bool model = Str(file, "ModelFile") == "true";
                int? folderID = Int(file, "FolderID");
                XElement folder = project.Elements("Folder").FirstOrDefault(f => (int)f.Attribute("ID") == folderID);
                if (fileName.Trim() == "")
                    issues.Add("A file has no name.");
                else if (!Words(project, model ? "AllowedModelExtension" : "AllowedDrawingExtension").Contains(Path.GetExtension(fileName).TrimStart('.'), StringComparer.OrdinalIgnoreCase))
                    issues.Add(fileName + ": this file type cannot be uploaded here.");
                if (folder == null || (bool?)folder.Attribute("HasWritePermission") != true)
                    issues.Add(fileName + ": no write permission in the chosen folder.");
                if (!names.Add(folderID + "/" + fileName))
                    issues.Add(fileName + ": another file in the folder has this name.");
                if (Str(file, "StatusCodeRequired") == "true" && Int(file, "SelectedStatusID") == null)
                    issues.Add(fileName + ": choose a status.");
            }
            return issues;
        }

        #endregion
    }
}
