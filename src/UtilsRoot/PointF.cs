/*
 * Holds a coordinate pair with city and region text. The constructor stores latitude in X and
 * longitude in Y.
 */
namespace UtilsRoot
{
   
    public class PointF
    {
        public double X;
        public double Y;
        public string Cidade;
        public string Regiao;

        public PointF(double latitude, double longitude, string cidade, string regiao)
        {
            X = latitude;
            Y = longitude;
            Cidade = cidade;
            Regiao = regiao;
        }
    }
}
