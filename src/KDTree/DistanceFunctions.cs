namespace KDTree
{
    /// <summary>
    /// Interface for implementing distance functions.
    /// </summary>
    public interface DistanceFunctions
    {
        /// <summary>
        /// C# does not allow static members in interfaces, so
        /// we need to use an instance here.
        /// </summary>
        /// <param name="p1">First point</param>
        /// <param name="p2">Second point</param>
        double Distance(double[] p1, double[] p2);


        /// <summary>
        /// Computes the minimal distance between a point and a hyperrectangle 
        /// </summary>
        /// <param name="point">Point</param>
        /// <param name="min">Lower corner of the hyperrectangle</param>
        /// <param name="max">Upper corner of the hyperrectangle</param>
        double DistanceToRectangle(double[] point, double[] min, double[] max);
    }
}
