using System;

namespace RevitPlugin
{
    using Box;

    public enum ExportMode
    {
        /// <summary>
        /// TRIANGULATE splits polygons with holes into triangles so that the holes stay empty.
        /// </summary>
        TRIANGULATE = 0, // Polygons with holes are triangulated (splitted) to void holes
        POLYLINE = 1, // Polygons are exported raw / unmodified
        SKIP = 2 // Polygons are skipped, on export
    }
    public enum ExportSteps
    {
        /// <summary>
        /// The steps are in export order, so code comparing values by size depends on this
        /// numbering.
        /// </summary>
        NONE = 0,
        PROPERTIES = 1,     // Exports room and element's properties
        EXPORTROOMS = 2,    // just before exporting rooms(NgonMesh)
        EXPORTVIEWS = 3,    // just before Export2DModels
        EXPORT3D = 4,       // just before Export3D
        VALIDATION_COMPLEXITY = 5,
        /// <summary>
        /// EXPORTSHEETS is numbered after VALIDATION_COMPLEXITY but runs after EXPORT3D, as its
        /// comment says.
        /// </summary>
        EXPORTSHEETS = 6,   // after Export3D and before PackgingProcess starts
        PACKAGING = 7,      // just before closing the current thread (zipping)
        /// <summary>
        /// UPLOADING happens only when online; offline exports go through VALIDATING instead.
        /// </summary>
        UPLOADING = 8,      // UploadingProcess is upload to File/Cloud Service and it is done only when online
        BOXUPLOADING = 9,   // BoxUploadingProcess
        VALIDATING = 10,    // in offline mode export is validate locally
        COMPLETE = 11
    }
    public enum ExportStatus
    {
        /// <summary>
        /// No status has the value zero, so a default ExportStatus matches no member.
        /// </summary>
        FAILED = 1,
        SERVER_REJECTED_AUTHENTICATION = 2,
        CONNECTION_ERROR = 3,
        REFILL_OPTIONS = 4,
        /// <summary>
        /// SUCCESS is set apart at 10, leaving room for more failure codes below it.
        /// </summary>
        SUCCESS = 10
    }

    #region IRoomBuilder

    /// <summary>
    /// Builds rooms from raw data:
    /// Room/Level-geometry-info, 2D room geometry, parameters & attributes
    /// Checks and respects the area and parameter filters
    /// </summary>
    public interface IRoomBuilder
    {
        /// <summary>
        /// AreaSum is read-only here, so only the builder that accepts rooms can change it.
        /// </summary>
        double AreaSum { get; }

        string Warnings2D { get; }

        /// <summary>
        /// Room exporter checks this and grabs the set properties. The set properties are defined in the extension service.
        /// </summary>
        System.Collections.Generic.Dictionary<string, object> ParameterFilter { get; }

        void AppendBuilderAttribute(string key, string value);

        /// <summary>
        /// Builds an attribute without adding it, so the caller passes it to AppendRoom itself.
        /// </summary>
        AttributeX CreateRoomAttribute(string key, double value);

        /// <summary>
        /// This overload takes 3D triangles and elevations; the one below takes 2D line loops.
        /// </summary>
        void AppendRoom(
                Autodesk.Revit.DB.Architecture.Room room,
                System.String permanentID,
                System.Collections.Generic.List<AttributeX> attributes,
                System.Collections.Generic.List<PropertyX> parameters,
                System.Collections.Generic.List<TriangleX> triangles,
                double area, double minElevation, double maxElevation);

        void AppendRoom(
             System.String permanentID,
             System.Collections.Generic.List<AttributeX> attributes,
             System.Collections.Generic.List<PropertyX> properties,
             System.Collections.Generic.List<System.Collections.Generic.List<Calbedex.Shared.Geometry2D.Double2>> lineLoops,
             double area);

        /// <summary>
        /// Gross areas are added apart from rooms and follow GrossAreaExportMode.
        /// </summary>
        void AppendGrossArea(
                System.String permanentID,
                System.Collections.Generic.List<PropertyX> parameters,
                System.Collections.Generic.List<System.Collections.Generic.List<Calbedex.Shared.Geometry2D.Double2>> lineLoops,
                double area);

        void AppendGrossArea(System.String permanentID, System.String name, int levelElementID, double elevation, System.Collections.Generic.List<PropertyX> parameters, System.Collections.Generic.List<TriangleX> triangles);

        /// <summary>
        /// Tells how polygons with holes are handled when rooms are exported.
        /// </summary>
        ExportMode RoomExportMode { get; }

        ExportMode GrossAreaExportMode { get; }

        void AppendWarning2D(System.String p);
    }

    #endregion
}
