using System.Collections.Generic;
using System.Reflection;

namespace RevitPlugin.CADService {
    /// <summary>
    /// Class to handle the selection of the building model if more than one has been found.
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class BuildingModelSelection {
        /// <summary>ExternalID selected by the user</summary>
        public string BuildingModelExternalId { get; set; }
        /// <summary>Set to true if the UI should be displayed</summary>
        public bool ShowMsgBox { get; set; }
        /// <summary>Notification message to display</summary>
        public string DisplayMessage { get; set; }
        /// <summary>Title for notification message</summary>
        public string Title { get; set; }
    }

    /// <summary>
    /// Status of the data for each building in the model
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class BuildingStatus {
        /// <summary>
        /// Name of the building
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Status of the building
        /// </summary>
        public BuildingStatusEnum Status { get; set; }
        /// <summary>
        /// Further text as to the status
        /// </summary>
        public string StatusDetail { get; set; }
        /// <summary>
        /// Whether the building properties are ready
        /// </summary>
        public bool PropertiesReady { get; set; }
        /// <summary>
        /// ID of the site rights entity
        /// </summary>
        public int SiteRightsID { get; set; }
    }
    /// <summary>
    /// Class to hold the items to be exported
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class DrawingExportSettings {
        /// <summary>The building model the Sheets and Views are sourced from</summary>
        public ViewBuildingModel BuildingModel { get; set; }
        /// <summary>List of sheets to export</summary>
        public List<ViewFragment> Sheets { get; set; }
        /// <summary>List of views to export</summary>
        public List<ViewFragment> Views { get; set; }
    }
    /// <summary>
    /// Class to hold upload result information about a drawing, 
    /// namely the external ID and the internal ID
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class UploadResultDrawingInfo {
        /// <summary>
        /// External ID of drawing
        /// </summary>
        public string ExternalID { get; set; }
        /// <summary>
        /// Internal ID of drawing
        /// </summary>
        public int ID { get; set; }
    }
}
