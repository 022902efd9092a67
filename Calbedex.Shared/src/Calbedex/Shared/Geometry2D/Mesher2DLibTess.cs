using System.Collections.Generic;
using LibTessDotNet;

namespace Calbedex.Shared.Geometry2D
{
    public static class Mesher2DLibTess
    {
        /// <summary>
        /// Triangulates the polygons together under the winding rule. The result holds index triples
        /// into the concatenation of the input polygons' vertices; no vertices are added.
        /// </summary>
        public static int[] Triangulate(List<List<Double2>> polygons, WindingRule windingRule)
        {
            var tess = new Tess();
            foreach (var polygon in polygons)
            {
                var contour = new ContourVertex[polygon.Count];
                for (int i = 0; i < polygon.Count; i++)
                    contour[i] = new ContourVertex(polygon[i].X, polygon[i].Y);
                tess.AddContour(contour);
            }
            tess.Tessellate(windingRule);
            return tess.Elements;
        }
    }
}
