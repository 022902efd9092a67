/*
 * Holds the settings a publishing wizard gathers: the Revit document, building and Box
 * identifiers, geometry, view and sheet choices, level mappings and local export options. Pages
 * read and write these public fields directly. PackSelectionInfo turns a subset of the choices
 * into a SelectionInfo XML string, and UnpackSelectionInfo reads that string back into the same
 * fields. The Document property ties the object to the thread that assigned it, so the document
 * must be set and read on that same thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using RevitPlugin.BuildingExplorer;
using RevitPlugin.CADService;
using Calbedex.Shared.Geometry3D;
using RevitPlugin.Box;
using System.Xml.Linq;

namespace RevitPlugin.Bim.Wizard
{
    public class PublishingOptions
    {
        /// <summary>
        /// Child option sets, one per model, held in the same type as this object.
        /// </summary>
        public List<PublishingOptions> ExportModels = new List<PublishingOptions>();

        private Document _Document;
        public Document Document
        {
            // The check compares against the thread captured by the setter, so a read before any
            // assignment also throws unless both are null.
            get
            {
                // Verify that we are accessing the document on the same thread that created it.
                // If this is not the case, then expect nothing more than trouble!
                if (System.Threading.Thread.CurrentThread != _RevitThread)
                    throw new InvalidOperationException("Revit document may only be used on the revit thread");

                return _Document;
            }
            set
            {
                // Each assignment records the calling thread as the only thread from which the
                // getter will succeed.
                _RevitThread = System.Threading.Thread.CurrentThread;

                _Document = value;
                // Both flags are computed once here from the new document and are not recomputed
                // on later reads.
                HasAnyViews = DocumentHelper.HasAnyViews(_Document, false, true);
                HasAnySheets = DocumentHelper.HasAnyViews(_Document, true, false);
            }
        }

        private Thread _RevitThread;

        public bool HasAnyViews;
        public bool HasAnySheets;

        // BUILDING SELECTION
        public string Auth;
        public int SiteID;
        public int AdminSiteRightsID;
        public string BoxEndpoint;
        public BoxCADSettings BoxSettings;
        public int BuildingID;
        public int BuildingBaseID;
        public int BuildingModelID;
        public int BuildingType;
        public string OldExternalID;
        public string OldFileID;

        // AGENDA
        public bool IsBatch = false;
        public int ModelCount = 0;
        public string ExternalID;
        public bool SurroundingsOnly;
        public string ModelName;
        public List<string> SheetSets;

        // GEOMETRY SELECTION
        public bool Export3D = true;
        public bool ExportRooms = true;
        public string RoomPhase;
        public string DesignOption;
        public Double3 SharedOrigin;

        // VIEW SELECTION
        public bool ExportViews = true;
        public string CadEndpoint;
        public string SiteProxyUrl;
        public bool IsRevitFM;

        public PublishingOptions.ParameterMapping ViewMapping = new PublishingOptions.ParameterMapping();

        // SHEET SELECTION
        public bool ExportSheets = true;

        public PublishingOptions.ParameterMapping SheetMapping = new ParameterMapping();

        public List<SheetSelectionObject> Sheets = new List<SheetSelectionObject>();

        public List<SheetSelectionObject> Views = new List<SheetSelectionObject>();

        public List<string> ExtraViewParameters = new List<string>();
        public List<string> ExtraSheetParameters = new List<string>();
        public List<LevelMapping> LevelMappings = new List<LevelMapping>();

        public int? BoxPackageSelectedID = null;
        public int? BoxUploadLogID = null;
        public string BoxUploadLogMessage = null;
        public List<BoxCADFile> BoxFiles = new List<BoxCADFile>();

        // EXPORT OPTIONS
        public bool LevelsAllowed = false;
        public string FileFormat = "";
        public string LocalPath = "";

        // NAME FORMAT
        public int NameFormatIndex = 0;

        // VIEW3D
        public int? View3DID = null;
        public string View3DName = null;

        public bool Publish = false;
        public bool ExcludeUnchangedDrawings = true;
        public string UnpackedMd5Hash;
        public Dictionary<string, string> UnpackedBoxSelections = new Dictionary<string, string>();
        public Dictionary<string, string> PackedBoxSelections = new Dictionary<string, string>();
        public Dictionary<string, string> ExistingUploads = new Dictionary<string, string>();

        public BuildingExplorer.RevitClient GetService()
        {
            return new BuildingExplorer.RevitClient(Auth, CadEndpoint);
        }

        /// <summary>
        /// Later entries overwrite earlier ones with the same element id: mappings (5, "A") then
        /// (5, "B") give map[5] = "B".
        /// </summary>
        public Dictionary<int,string> GetSimpleLevelMapping()
        {
            Dictionary<int, string> map = new Dictionary<int, string>();
            foreach (var level in LevelMappings)
                map[level.RevitElementID] = level.CalbedexExternalID;
            return map;
        }

        public class ParameterMapping
        {
            public string DisciplineParameter;
            public string ConstantDiscipline;
            public string SubDisciplineParameter;

            /// <summary>
            /// Null fields become empty text, so a mapping with only the two parameters set gives
            /// "Disc;;Sub".
            /// </summary>
            public override string ToString()
            {
                return DisciplineParameter + ";" + ConstantDiscipline + ";" + SubDisciplineParameter;
            }
        }

        public class SheetSelectionObject
        {
            public int ViewID;// Revit Element Id of the view/drawing/sheet
            public enum UpdateOperation { New, Update, Delete, Invalid };
            /// <summary>
            /// New objects start as New until a page assigns another operation.
            /// </summary>
            public UpdateOperation Operation = UpdateOperation.New;
            public int? ActiveViewPortID;// the Revit Element Id of the ActiveViewPort (sheet)
            public string FileStorePath = null;
            public string FragmentExternalID = null;
            public string DrawingUniqueID = null;
            public string Name;
            public string SheetNumber;
        }

        public class LevelMapping
        {
            public int RevitElementID;
            public string CalbedexExternalID;
            public string NewName;
            public string DefaultDrawingID;
            public LevelUserTypeEnum LevelType;
        }

        /// <summary>
        /// Persists only the parameter mappings, the extra parameters, the local format and path,
        /// the name format index, PackedBoxSelections and a drawing's md5Hash. UnpackSelectionInfo
        /// reads the same element and attribute names, so a rename must be made in both.
        /// </summary>
        public string PackSelectionInfo(string md5Hash)
        {
            XElement root = new XElement("SelectionInfo");
            
            // The two arrays are paired by index, so ViewMapping is written under "Views" and
            // SheetMapping under "Sheets".
            ParameterMapping[] pms = new ParameterMapping[] { ViewMapping, SheetMapping };
            string[] pmns = new string[] { "Views", "Sheets" };
            for(int i=0; i<2; ++i)
            {
                XElement pme = new XElement(pmns[i]);
                pme.SetAttributeValue("constantdiscipline", pms[i].ConstantDiscipline);
                pme.SetAttributeValue("discipline", pms[i].DisciplineParameter);
                pme.SetAttributeValue("subdiscipline", pms[i].SubDisciplineParameter);
                root.Add(pme);
            }

            foreach(string extraView in ExtraViewParameters)
            {
                XElement evpe = new XElement("ViewExtra");
                evpe.SetAttributeValue("name", extraView);
                root.Add(evpe);
            }

            foreach(string extraSheet in ExtraSheetParameters)
            {
                XElement espe = new XElement("SheetExtra");
                espe.SetAttributeValue("name", extraSheet);
                root.Add(espe);
            }

            {
                XElement localElement = new XElement("Local");
                localElement.SetAttributeValue("format", FileFormat);
                localElement.SetAttributeValue("path", LocalPath);
                root.Add(localElement);
            }

            root.SetAttributeValue("nameformatidx", NameFormatIndex.ToString());

            foreach(var pair in PackedBoxSelections)
            {
                XElement bse = new XElement("BoxSelection");
                bse.SetAttributeValue("name", pair.Key);
                bse.SetAttributeValue("selectedValue", pair.Value);
                root.Add(bse);
            }

            // Without a hash the attribute is left out, and unpacking then sets UnpackedMd5Hash to
            // null.
            if (md5Hash != null)
                root.SetAttributeValue("md5Hash", md5Hash);

            // Returns the element markup with no XML declaration, which is the form
            // UnpackSelectionInfo searches for.
            return root.ToString();
        }

        /// <summary>
        /// Reads a string produced by PackSelectionInfo and restores those fields, writing the hash
        /// to UnpackedMd5Hash and the Box selections to UnpackedBoxSelections rather than
        /// PackedBoxSelections.
        /// </summary>
        public void UnpackSelectionInfo(string s)
        {
            // The reset runs before the null check, so null input still clears the extras and both
            // mappings.
            ExtraSheetParameters.Clear();
            ExtraViewParameters.Clear();
            // Fresh objects replace the mappings, so any reference held to the previous
            // ViewMapping or SheetMapping keeps its old values.
            ViewMapping = new ParameterMapping();
            SheetMapping = new ParameterMapping();

            if (s == null)
                return;
            // Any text before the tag is discarded: "abc<SelectionInfo .../>" is parsed from the
            // "<".
            int idx = s.IndexOf("<SelectionInfo");
            if(idx >= 0)
            {
                try
                {
                    s = s.Substring(idx);

                    XDocument doc = XDocument.Parse(s);
                    // The string cast yields null when the attribute is missing.
                    UnpackedMd5Hash = (string)doc.Root.Attribute("md5Hash");
                    foreach (XElement evpe in doc.Root.Elements("ViewExtra"))
                        ExtraViewParameters.Add(evpe.Attribute("name").Value);

                    foreach (XElement espe in doc.Root.Elements("SheetExtra"))
                        ExtraSheetParameters.Add(espe.Attribute("name").Value);

                    // These arrays point at the objects created above, so writing through pms[i]
                    // fills ViewMapping and SheetMapping.
                    ParameterMapping[] pms = new ParameterMapping[] { ViewMapping, SheetMapping };
                    string[] pmns = new string[] { "Views", "Sheets" };
                    for(int i=0; i<2; ++i)
                    {
                        // If either element is missing, pme is null, the next line throws, and the
                        // catch ends the unpack with earlier steps kept.
                        XElement pme = doc.Root.Element(pmns[i]);
                        XAttribute cda = pme.Attribute("constantdiscipline");
                        XAttribute da = pme.Attribute("discipline");
                        XAttribute sda = pme.Attribute("subdiscipline");
                        pms[i].ConstantDiscipline = cda == null ? null : cda.Value;
                        pms[i].DisciplineParameter = da == null ? null : da.Value;
                        pms[i].SubDisciplineParameter = sda == null ? null : sda.Value;
                    }

                    {
                        XElement localElement = doc.Root.Element("Local");
                        // Without a Local element, FileFormat and LocalPath keep the values they
                        // had before the call.
                        if (localElement != null)
                        {
                            XAttribute format = localElement.Attribute("format");
                            XAttribute path = localElement.Attribute("path");
                            FileFormat = format == null ? "" : format.Value;
                            LocalPath = path == null ? "" : path.Value;
                        }

                        XAttribute nameFormatAttribute = doc.Root.Attribute("nameformatidx");
                        // TryParse also leaves 0 when the text is not a number, so an unreadable
                        // index falls back to 0.
                        NameFormatIndex = 0;
                        if (nameFormatAttribute != null)
                            int.TryParse(nameFormatAttribute.Value, out NameFormatIndex);

                        // Only the first BoxSelection with a given name is kept; later duplicates
                        // are skipped.
                        UnpackedBoxSelections.Clear();
                        foreach (XElement bse in doc.Root.Elements("BoxSelection"))
                        {
                            if(!UnpackedBoxSelections.ContainsKey(bse.Attribute("name").Value))
                                UnpackedBoxSelections.Add(bse.Attribute("name").Value, bse.Attribute("selectedValue").Value);
                        }
                    }
                }
                catch (Exception) { }
            }
        }
    }
}
