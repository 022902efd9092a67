/*
 * Three enums with explicit integer values: asset kinds, CAD programs and property value types.
 * The fixed numbers, not the declaration order, tie each name to its value.
 */
namespace RevitPlugin.Box
{
    using System.Reflection;

    [Obfuscation(ApplyToMembers = true, Exclude = true, Feature = "renaming")]
    public enum AssetTypeEnum
    {
        /// <summary>
        /// No member is 0, so default(AssetTypeEnum) holds 0 and matches no named member; the same
        /// holds for BoxCADServiceCADProgramEnum.
        /// </summary>
        Document = 1,
        Drawing = 2,
        Model = 3,
        Choose = 4
    }

    [Obfuscation(ApplyToMembers = true, Exclude = true, Feature = "renaming")]
    public enum BoxCADServiceCADProgramEnum
    {
        Revit = 1,
        ArchiCAD = 2,
        Navisworks = 3,
        Tekla = 4,
    }

    [Obfuscation(ApplyToMembers = true, Exclude = true, Feature = "renaming")]
    public enum PropertyTypeEnum
    {
        /// <summary>
        /// Invalid is 0, so an unset PropertyTypeEnum field reads as Invalid rather than as a real
        /// type.
        /// </summary>
        Invalid = 0,
        Text = 1,
        Integer = 2,
        Float = 3,
        Boolean = 4,
        Date = 5,
        Enum = 6,
        Color = 7,
        BIMRoomProperty = 8,
        Timespan = 9,
        Document = 10,
        Company = 11,
        Zone = 12,
        DateTime = 13,
        Note = 14,
        User = 15,
        Signature = 16,
        Conditional = 17,
        MultiSelectList = 18,
        Person = 19,
        MultiSelectPerson = 20,
        ProjectCompany = 21,
        BimElementProperty = 22,        // Used for getting sessions where a specific bim element has been modified
    }
}
