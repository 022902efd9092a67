using System.Collections.Generic;
using System.Linq;
using LibTessDotNet;

namespace Calbedex.Shared.Geometry2D
{
    public class Mesher2D
    {
        /// <summary>
        /// Triangulates one simple polygon; returns index triples into polygon.
        /// </summary>
        public IEnumerable<int> CreateMesh(Double2[] polygon)
        {
            return Mesher2DLibTess.Triangulate(new List<List<Double2>> { polygon.ToList() }, WindingRule.EvenOdd);
        }
    }
}
