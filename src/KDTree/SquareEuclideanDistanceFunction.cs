/*
 * Computes squared Euclidean distances, point to point and point to box, without taking a square
 * root.
 */
namespace KDTree
{
	public class SquareEuclideanDistanceFunction : DistanceFunctions
	{
		public double Distance(double[] p1, double[] p2)
		{
			double dist = 0;
			for (int i = 0; i < p1.Length; i++)
			{
				double d = p1[i] - p2[i];
				dist += d * d;
			}

			return dist;
		}

		public double DistanceToRectangle(double[] point, double[] min, double[] max)
		{
			double dist = 0;
			double d = 0;
			for (int i = 0; i < point.Length; i++)
			{
				d = 0;

				// An axis inside min..max adds zero. For example, x=5 with max 3 adds 4.
				if (point[i] > max[i])
				{
					d = point[i] - max[i];
				}
				else if (point[i] < min[i])
				{
					d = point[i] - min[i];
				}

				dist += d * d;
			}
			return dist;
		}
	}
}
