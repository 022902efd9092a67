/*
 * Holds a pair of doubles, U and V, as a mutable value type.
 */
namespace RevitPlugin
{
    public struct CoordX
    {
        public double U;
        public double V;
    }
}
