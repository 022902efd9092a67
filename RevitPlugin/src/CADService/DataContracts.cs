/*
 * Plain data classes carrying sites, buildings, models, levels, drawings, uploaded fragments,
 * export choices and upload results, with no behaviour beyond holding values. They nest to form
 * larger messages: FragmentInfo can carry a DrawingInfo, DrawingInfo places itself with three
 * DrawingInfoVec3 values, DrawingModelData wraps a ViewBuildingModel whose MainUpload is a
 * ViewFragment, and LevelMapping pairs a list of ViewLevel with a list of elevation mappings. Most
 * types expose properties, while LevelInfo and ViewLevel expose public fields. A few members carry
 * DataMember(IsRequired = false).
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace RevitPlugin.CADService
{
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class DrawingInfo
    {
        public string ExternalID { get; set; }                 
        public string LevelExternalID { get; set; }            
        public string Name { get; set; }                       
        public string DrawingNumber { get; set; }              
        public bool Mapped { get; set; }                       
        /// <summary>
        /// Nullable, so a drawing can have no elevation at all, unlike LevelInfo.Elevation, which
        /// always holds a number.
        /// </summary>
        public double? OriginalElevation { get; set; }         
        /// <summary>
        /// Origin, UVec and VVec are separate vector objects that default to null, so readers must
        /// check each one before using X, Y or Z.
        /// </summary>
        public DrawingInfoVec3 Origin { get; set; }            
        public DrawingInfoVec3 UVec { get; set; }              
        public DrawingInfoVec3 VVec { get; set; }              
        public string Discipline { get; set; }                 
        public string SubDiscipline { get; set; }              
        public DrawingTypeEnum Type { get; set; }         
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class DrawingModelData
    {
        public ViewBuildingModel BuildingModel { get; set; }
        public string FragmentExternalID { get; set; }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class ResponseLevelsElevationMapping
    {
        public double Elevation { get; set; }
        public string ExternalID { get; set; }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class ExportSettings
    {
        public int SelectedSiteID { get; set; }
        public int SelectedBuildingID { get; set; }
        public string SelectedBuildingName { get; set; }
        public int SelectedModelID { get; set; }
        public string SelectedModelName { get; set; }
        public string ModelConflictMessage { get; set; }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class FragmentInfo
    {
        public string FileID { get; set; }                  
        public byte[] FileData { get; set; }                
        public string GeometrySelection { get; set; }       
        public string BoundingVolume { get; set; }
        public int RoomCount { get; set; }                  
        public int PolygonCount { get; set; }               
        public bool IsMainFile { get; set; }                
        [DataMember(IsRequired = false)]
        public string PayloadGuid { get; set; }             
        [DataMember(IsRequired = false)]
        public DrawingInfo Drawing { get; set; }            
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class LevelInfo
    {
        public string ExternalID;
        public string Name;
        public double Elevation;
        public bool Has3D;
        [DataMember(IsRequired = false)]
        public string DefaultDrawingExternalID;
        [DataMember(IsRequired = false)]
        public LevelUserTypeEnum UserType;
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class LevelMapping
    {
        public List<ViewLevel> Levels { get; set; }
        public List<ResponseLevelsElevationMapping> ElevationMappings { get; set; }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class SiteRestrictions
    {
        public int MaxBuildingPolygons { get; set; }
        public int UsedBuildingPolygons { get; set; }
        public int MaxDrawings { get; set; }
        public int UsedDrawings { get; set; }
        public bool HasElements { get; set; }
        public bool Surroundings { get; set; }
        [DataMember(IsRequired = false)]
        public bool LevelsAllowed { get; set; }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class UploadResult
    {
        public int BuildingModelBaseID { get; set; }
        public int BuildingModelID { get; set; }

        public List<UploadResultDrawingInfo> Drawings { get; set; }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class DrawingInfoVec3
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class ViewBuilding
    {
        public int BuildingID { get; set; }
        public int BaseID { get; set; }
        public string Name { get; set; }
        public string CachePath { get; set; }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class ViewBuildingModel
    {
        public int ID { get; set; }
        public int BuildingID { get; set; }
        public string Name { get; set; }
        public string ExternalID { get; set; }
        public bool Surroundings { get; set; }
        [DataMember(IsRequired = false)]
        public string FileName { get; set; }
        [DataMember(IsRequired = false)]
        public DateTime? UploadedDate { get; set; }
        public ViewFragment MainUpload { get; set; }
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class ViewFragment
    {
        public string FileName { get; set; }                  
        public string ExternalID { get; set; }                
        public string GeometrySelection { get; set; }         
        public string BoundingVolume { get; set; }            
        public DateTime UploadedDate { get; set; }            
        public bool IsMainFile { get; set; }                  
        public string PackagePath { get; set; }               
        public string SheetName { get; set; }                 
        public string DrawingExternalID { get; set; }         
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class ViewLevel
    {
        public string Name;
        public string ExternalID;
        public double? Elevation;
        public string DefaultDrawingName;
        public string DefaultDrawingExternalID;
        public LevelUserTypeEnum UserType;
    }

    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public class ViewSite
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public List<ViewSiteApplicationTypeEnum> Applications { get; set; }
        public int AdminSiteRightsID { get; set; }
        [DataMember(IsRequired = false)]
        public string ProxyUrl { get; set; }
    }
}
