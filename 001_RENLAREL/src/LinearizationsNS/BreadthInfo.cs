/*
 * Pairs a breadth span with a breadth start, both held as doubles.
 */
namespace RENLAREL.LinearizationsNS
{
    public struct BreadthInfo
    {
        public double BreadthSpan;
        public double BreadthStart;
    }
}
