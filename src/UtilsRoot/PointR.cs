/*
 * Holds a coordinate pair with a name. Latitude goes into X and longitude into Y.
 */
namespace UtilsRoot
{
   
    public class PointR
    {
        public double X;
        public double Y;
        public string Nome;

        public PointR(double latitude, double longitude, string nome)
        {
            X = latitude;
            Y = longitude;
            Nome = nome;
        }
    }
}
