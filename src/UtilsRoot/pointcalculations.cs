/*
 * Keeps city and reference points from the dbZalnono database in 2-D k-d trees for nearest-point
 * lookups, with distance and compass-direction helpers that work on bare coordinates.
 * CarregaCidades fills pTreeCidades once. CarregaReferencias checks for changes at most every ten
 * minutes and reloads references only when the tRefresh counter changes. It builds into the
 * reference tree not in use, then flips idTabela so ReferenciaMaisProxima switches to the new one.
 * Names are cut down to an uppercase character set by FiltraString2 before storage, and all state
 * is static and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using KDTree;

namespace UtilsRoot
{
    /// <summary>
    /// Summary description for PointCalculations
    /// </summary>
    public class PointCalculations
    {
        public static int Carregado = 0;

        public static void CarregaCidades()
        {
            if ( Carregado == 1)
            {
                WSLog.saveLOG2("CarregaCidades ja carregado.");
                return;
            }

            // The rows load into a tree of their own, served and flagged only once every row has
            // loaded: readers never see a tree being filled, and a load that throws is tried again
            // at the next call.
            WSLog.GravaLog(1, "CarregaCidades novo Inicio ");
            WSLog.saveLOG("CarregaCidades novo Inicio ");
            OSS oss = null;
            try
            {
                KDTree<PointF> pTree = new KDTree<PointF>(2);
                string SQL = String.Format("select latitude, longitude, rtrim(cidade), rtrim(regiao)  from tcidades order by latitude");
                WSLog.saveLOG2(SQL);
                oss = new OSS(SQL, "dbZalnono");
                while (oss.dr.Read() == true)
                {
                    WSLog.saveLOG2(oss.dr[0].ToString() + " " + oss.dr[1].ToString() + " " + FiltraString2(oss.dr[2].ToString()) + " " + FiltraString2(oss.dr[3].ToString()));

                    // double.Parse reads the column text with the current culture, so the decimal
                    // separator in the rendered value must match that culture or the load fails
                    // and is retried later.
                    double Latitude = double.Parse(oss.dr[0].ToString());
                    double Longitude = double.Parse(oss.dr[1].ToString());
                    pTree.AddPoint(new double[2] { Latitude, Longitude }, new PointF(Latitude, Longitude, FiltraString2(oss.dr[2].ToString()), FiltraString2(oss.dr[3].ToString())));
                }

                oss.Dispose();
                pTreeCidades = pTree;
                Carregado = 1;

            } catch (Exception e)
            {
                WSLog.saveLOG("CarregaCidades Erro = " + e.Message);
                WSLog.GravaLog(1, "CarregaCidades Erro = " + e.Message);
            }
            finally
            {
                if (oss != null)
                    oss.Dispose();
            }

            WSLog.GravaLog(1, "CarregaCidades Fim");
            WSLog.saveLOG("CarregaCidades Fim");
        }

        /// <summary>
        /// Uppercases the text and overwrites each character outside validchars with a space, so
        /// length and positions are kept; for example "são" becomes "S O".
        /// </summary>
        private static string FiltraString(string str_ini)
        {
            int i, y;
            string validchars = " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ!\"#$%&,()'*+-./:;=?Ç><_@\\\n";
            string str = str_ini.ToUpper();

            for (i = 0; i < str_ini.Length; i++)
            {
                y = validchars.IndexOf(str[i]);
                if (y < 0)
                {
                    WSLog.saveLOG("Erro acertando referencia y =" + y.ToString() + " referencia=" + str_ini);
                    try
                    {
                        str = str.Remove(i, 1).Insert(i, " ");
                    }
                    catch
                    {
                        WSLog.saveLOG("Erro acertando referencia i=" + i.ToString() + " referencia=" + str_ini);
                    }
                }
            }

            return str;
        }

        /// <summary>
        /// Uses the same character set as FiltraString but drops disallowed characters instead of
        /// replacing them, so the result can be shorter. For example, "São Paulo" becomes "SO
        /// PAULO". Lowercase letters survive because the text is uppercased first, and Ç is in the
        /// set.
        /// </summary>
        private static string FiltraString2(string str_ini)
        {
            int i, y;
            string validchars = " 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ!\"#$%&,()'*+-./:;=?Ç><_@\\\n";
            string str = str_ini.ToUpper();
            string str2 = "";
            for (i = 0; i < str_ini.Length; i++)
            {
                y = validchars.IndexOf(str[i]);
                if (y >= 0)
                    str2 = str2 + str[i];
                else
                {
                    WSLog.saveLOG("Caractere invalido ignorado  =" + str[i] + " referencia=" + str_ini);
                }
            }
            WSLog.saveLOG("FiltraString retorno =" + str2);
            return str2;
        }

        /// <summary>
        /// Holds the last tRefresh counter value whose references were loaded; CarregaReferencias
        /// rebuilds only when the database counter differs from it.
        /// </summary>
        public static int ContReferencia = 0;

        /// <summary>
        /// CarregaCidades replaces pTreeCidades whole. The two reference trees take turns: one
        /// serves queries while the other is rebuilt.
        /// </summary>
        public static KDTree<PointF> pTreeCidades = new KDTree<PointF>(2);
        public static KDTree<PointR> pTreeReferencias1 = new KDTree<PointR>(2);
        public static KDTree<PointR> pTreeReferencias2 = new KDTree<PointR>(2);

        /// <summary>
        /// Selects the serving reference tree: at 1, pTreeReferencias1 is read and
        /// pTreeReferencias2 is next to rebuild; at 2, the reverse. It starts at 2, so queries read
        /// the empty pTreeReferencias2 until the first load succeeds.
        /// </summary>
        public static int idTabela = 2;

        /// <summary>
        /// Holds Environment.TickCount at the last counter check; 0 means no check has run yet.
        /// </summary>
        public static int TempoVerificaReferencia = 0;

        public static void CarregaReferencias()
        {
            // Limits the counter query to once per 600000 ms. The timestamp is taken before the
            // query, so a failed load is not retried until the next ten-minute window.
            if (TempoVerificaReferencia != 0 && (Environment.TickCount - TempoVerificaReferencia) < 600000) //10minutos
                return;
            TempoVerificaReferencia = Environment.TickCount;

            
            OSS oss;
            oss = new OSS("select contador from tRefresh where tabela = 'trefer'", "dbZalnono");
            // With no trefer row in tRefresh, x stays -1. Because ContReferencia starts at 0, that
            // still triggers one load; afterwards ContReferencia is -1 and later checks return
            // early until a row appears.
            int x = -1;
            if (oss.dr.Read() == true)
                x = int.Parse(oss.dr[0].ToString());
            oss.Dispose();
            if (x == ContReferencia) return;
            
            

            WSLog.GravaLog(1, "CarregaReferencias Novo Inicio ");
            try
            {
                // Replaces only the tree that queries are not reading, so the rebuild never
                // touches the tree in use.
                if (idTabela == 1)
                {
                    if (pTreeReferencias2 != null)
                    {
                        pTreeReferencias2 = null;
                        pTreeReferencias2 = new KDTree<PointR>(2);
                    }
                }
                else
                {
                    if (pTreeReferencias1 != null)
                    {
                        pTreeReferencias1 = null;
                        pTreeReferencias1 = new KDTree<PointR>(2);
                    }
                }

                // Merges references and cities into one point set, each labelled as a name, then "
                // - ", then its state or region.
                string SQL = "select latitude, longitude, rtrim(nome) + ' - ' + rtrim(UF) from trefer union select latitude, longitude, rtrim(cidade)  + ' - ' +  rtrim(regiao)  from tcidades order by latitude";
                WSLog.saveLOG(SQL);
                oss = new OSS(SQL, "dbZalnono");
                while (oss.dr.Read() == true)
                {
                    double Latitude = double.Parse(oss.dr[0].ToString());
                    double Longitude = double.Parse(oss.dr[1].ToString());
                    if (idTabela == 1)
                        pTreeReferencias2.AddPoint(new double[2] { Latitude, Longitude }, new PointR(Latitude, Longitude, FiltraString2(oss.dr[2].ToString())));
                    else
                        pTreeReferencias1.AddPoint(new double[2] { Latitude, Longitude }, new PointR(Latitude, Longitude, FiltraString2(oss.dr[2].ToString())));
                }

                oss.Dispose();
                // The counter and idTabela change only after every row has loaded. On an exception
                // the flip is skipped, queries keep the old tree, and the partly filled tree is
                // cleared on the next attempt.
                ContReferencia = x;

                if (idTabela == 1)
                    idTabela = 2;
                else
                    idTabela = 1;
            }
            catch (Exception e)
            {
                WSLog.GravaLog(1, "CarregaReferencias Erro = " + e.Message);
                oss.Dispose();
            }

            WSLog.GravaLog(1, "CarregaReferencias Fim ");

        }


        /// <summary>
        /// Returns the single nearest city, or null when the tree is empty. The key passes X then Y
        /// into the slots the tree was built with as latitude then longitude. Nearness is measured
        /// in raw coordinate units, not along the earth's surface.
        /// </summary>
        public static PointF CidadeMaisProxima(PointF ponto)
        {
            PointF p = null;
            var nearestPoints = pTreeCidades.NearestNeighbors(new double[2] { ponto.X, ponto.Y }, 1, -1);

            while (nearestPoints.MoveNext())
            {
                p = nearestPoints.Current;
            }

            return p;
        }

        /// <summary>
        /// Searches whichever reference tree idTabela marks as serving. Distancia receives the
        /// tree's distance to the match and is left unchanged when no point is found.
        /// </summary>
        public static PointR ReferenciaMaisProxima(PointR ponto, ref double Distancia)
        {
            PointR p = null;
            NearestNeighbour<PointR> nearestPoints;


            if (idTabela == 1)
            {
                nearestPoints = pTreeReferencias1.NearestNeighbors(new double[2] { ponto.X, ponto.Y }, 1, -1);
                while (nearestPoints.MoveNext())
                {
                    p = nearestPoints.Current;
                    Distancia = nearestPoints.CurrentDistance;
                }
            }
            else
            {
                nearestPoints = pTreeReferencias2.NearestNeighbors(new double[2] { ponto.X, ponto.Y }, 1, -1);
                while (nearestPoints.MoveNext())
                {
                    p = nearestPoints.Current;
                    Distancia = nearestPoints.CurrentDistance;
                }
            }
            return p;
        }




        /// <summary>
        /// Computes flat Euclidean distance in coordinate units, scaled by 108: points differing by
        /// 0.3 in X and 0.4 in Y give 0.5 * 108 = 54.
        /// </summary>
        public static double distance(PointR ponto1, PointR ponto2)
        {
            double p = ponto1.X - ponto2.X;
            double q = ponto1.Y - ponto2.Y;
            double distancia = Math.Sqrt(Math.Pow(p, 2) + Math.Pow(q, 2)) * 108;
            return (distancia);
        }

        /// <summary>
        /// Applies the haversine formula on a sphere of radius 6368.1, treating X as latitude and Y
        /// as longitude in degrees, since the cosine terms use X. Points one degree apart in X with
        /// equal Y give c ≈ 0.017453 and d ≈ 111.1.
        /// </summary>
        public static double calcDistancia(PointR ponto1, PointR ponto2)
        {
            double toRad = Math.PI / 180;

            double dLat = (ponto2.Y - ponto1.Y) * toRad;
            double dLon = (ponto2.X - ponto1.X) * toRad;
            double a = Math.Sin(dLon / 2) * Math.Sin(dLon / 2) +
                        Math.Cos(ponto1.X * toRad) * Math.Cos(ponto2.X * toRad) *
                        Math.Sin(dLat / 2) * Math.Sin(dLat / 2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            double d = 6368.1 * c;

            return (d);
        }


        /// <summary>
        /// Returns a tbDir label for the bearing from ponto1 to ponto2. The column pos comes from
        /// the signs of the X and Y differences. The row comes from ang, the angle between the
        /// joining line and the Y axis, split into five bands at 0.1964, 0.589, 0.9818 and 1.3744
        /// radians (about 11.25°, 33.75°, 56.25° and 78.75°).
        /// </summary>
        public static string DeterminaDirecao(PointR ponto1, PointR ponto2)
        {
            string[,] tbDir;
            tbDir = new string[5, 4] { { "L", "L", "O", "O" }, { "LNE", "LSE", "ONO", "OSO" }, { "NE", "SE", "NO", "SO" }, { "NNE", "SSE", "NNO", "SSO" }, { "N", "S", "N", "S" } };
            int pos;
            double ang;

            string Direcao;
            Direcao = "";
            // Equal Y would divide by zero in the arctangent, so that case is handled apart;
            // identical points give "S".
            if (ponto1.Y == ponto2.Y)
            {
                if (ponto1.X <= ponto2.X)
                    Direcao = "S";
                else
                    Direcao = "N";

            }
            else
            {
                if (ponto1.Y > ponto2.Y)
                {
                    if (ponto1.X > ponto2.X) pos = 0;
                    else pos = 1;
                }
                else
                {
                    if (ponto1.X > ponto2.X) pos = 2;
                    else pos = 3;
                }


                // Example: ponto1 (0, 1) and ponto2 (0.1, 0) give pos 1 and ang = atan(0.1) ≈
                // 0.0997. That is below 0.1964, so row 0 yields "L".
                ang = Math.Atan(Math.Abs(ponto1.X - ponto2.X) / Math.Abs(ponto1.Y - ponto2.Y));

                if (ang <= 0.1964)
                {
                    Direcao = tbDir[0, pos];
                }

                if ((ang > 0.1964) && (ang < 0.589))
                {
                    Direcao = tbDir[1, pos];
                }
                if ((ang >= 0.589) && (ang <= 0.9818))
                {
                    Direcao = tbDir[2, pos];
                }

                if ((ang > 0.9818) && (ang < 1.3744))
                {
                    Direcao = tbDir[3, pos];
                }

                if (ang >= 1.3744)
                {
                    Direcao = tbDir[4, pos];
                }

            }
            return (Direcao);
        }

    }
}
