/*
 * Five enums for CAD-service data: building processing status, source CAD program, drawing type,
 * level type and viewing application. CADServiceCommandsCADProgramEnum uses the same numbers as
 * BoxCADServiceCADProgramEnum, so the same number names the same program in both.
 */
namespace RevitPlugin.CADService
{
    using System.Reflection;

    [Obfuscation(ApplyToMembers = true, Exclude = true, Feature = "renaming")]
    public enum BuildingStatusEnum
    {
        /// <summary>
        /// No explicit values, so numbering follows declaration order, InvalidValue 0 through Ready
        /// 7; inserting a member shifts every later number.
        /// </summary>
        InvalidValue,
        Empty,
        ProcessingModels,
        ProcessingPreview,
        AwaitingAcceptance,
        ProcessingFull,
        Failed,
        Ready
    }

    [Obfuscation(ApplyToMembers = true, Exclude = true, Feature = "renaming")]
    public enum CADServiceCommandsCADProgramEnum
    {
        Revit = 1,
        ArchiCAD = 2,
        Navisworks = 3,
        Tekla = 4,
    }

    [Obfuscation(ApplyToMembers = true, Exclude = true, Feature = "renaming")]
    public enum DrawingTypeEnum
    {
        /// <summary>
        /// Values are grouped with gaps: plans 0 to 4, Elevation 5, Section and Detail 20 and 21,
        /// Sheet 30.
        /// </summary>
        Drawing = 0,
        FloorPlan = 1,
        CeilingPlan = 2,
        EngineeringPlan = 3,
        AreaPlan = 4,

        Elevation = 5,

        Section = 20,
        Detail = 21,

        Sheet = 30
    }

    [Obfuscation(ApplyToMembers = true, Exclude = true, Feature = "renaming")]
    public enum LevelUserTypeEnum
    {
        /// <summary>
        /// Invalid is 0, so an unset value reads as Invalid, which differs from Unknown (1).
        /// </summary>
        Invalid = 0,
        Unknown = 1,
        Normal = 2,
        InsertedStorey = 3,
        TopStorey = 4,
        Mezzanin = 5,
        CrawlSpace = 6,
        Parterre = 7,
    }

    [Obfuscation(ApplyToMembers = true, Exclude = true, Feature = "renaming")]
    public enum ViewSiteApplicationTypeEnum
    {
        /// <summary>
        /// Unknown is 0, so an unset value reads as Unknown.
        /// </summary>
        Unknown = 0,
        CalbedexQA = 1,
        CalbedexBV = 2,
        CalbedexFM = 3,
        CalbedexBP = 4,
        CalbedexFreeBIM = 5,
    }
}
