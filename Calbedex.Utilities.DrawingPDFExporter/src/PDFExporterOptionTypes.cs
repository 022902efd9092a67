namespace Calbedex.Utilities.DrawingPDFExporter
{
    /// <summary>
    /// Paper size of an exported page (portrait sizes, turned by Orientation). A4 unless set.
    /// </summary>
    public enum PageSize { A4, A3, A2, A1, A0 }

    /// <summary>
    /// Page orientation. Unless set, the page is turned to follow the drawing's width and height.
    /// </summary>
    public enum Orientation { Portrait, Landscape }

    /// <summary>
    /// Where the drawing sits in its area when it does not fill it. Center unless set.
    /// </summary>
    public enum Placement { Center, TopLeft, TopRight, BottomLeft, BottomRight }

    /// <summary>
    /// Letterbox fits the whole drawing into its area keeping its proportions. FixedScale draws it
    /// at 1:fixedScale, with drawing units of millimetres (isMillimeter) or metres.
    /// </summary>
    public enum ZoomBehavior { Letterbox, FixedScale }

    /// <summary>
    /// What a fixed-scale drawing too big for its area does: None is clipped by the page, Scale is
    /// shrunk to fit, Grow gets a page big enough to hold it (only when exporting a file).
    /// </summary>
    public enum ScaleOrGrow { None, Scale, Grow }
}
