/*
 * Checks nearest-point lookups two ways. First, the city and reference searches of
 * PointCalculations run over small trees swapped in for its static ones. Second, the KDTree
 * neighbour search is compared against a brute-force sort.
 */
using KDTree;
using UtilsRoot;
using Xunit;

public class PontosTests
{
    [Fact]
    public void CidadeEReferenciaMaisProximas()
    {
        // The static city tree is saved and put back in finally, so later code sees the original.
        KDTree<PointF> cidades = PointCalculations.pTreeCidades;
        try
        {
            PointCalculations.pTreeCidades = new KDTree<PointF>(2);
            double[][] pontos = { new[] { -23.55, -46.63 }, new[] { -22.90, -43.20 }, new[] { -19.92, -43.94 }, new[] { -25.43, -49.27 }, new[] { -15.79, -47.88 } };
            string[] nomes = { "SAO PAULO", "RIO DE JANEIRO", "BELO HORIZONTE", "CURITIBA", "BRASILIA" };
            for (int i = 0; i < pontos.Length; i++)
                PointCalculations.pTreeCidades.AddPoint(pontos[i], new PointF(pontos[i][0], pontos[i][1], nomes[i], "UF"));

            // Distances are squared: (-25, -49) is about 0.26 from CURITIBA against 7.72 from SAO
            // PAULO.
            Assert.Equal("CURITIBA", PointCalculations.CidadeMaisProxima(new PointF(-25.0, -49.0, "", "")).Cidade);
            Assert.Equal("BRASILIA", PointCalculations.CidadeMaisProxima(new PointF(-16.6, -47.0, "", "")).Cidade);

            // The references are read from the tree that idTabela marks active.
            KDTree<PointR> ativa = new KDTree<PointR>(2);
            ativa.AddPoint(new[] { -23.0, -46.0 }, new PointR(-23.0, -46.0, "KM 10"));
            ativa.AddPoint(new[] { -23.5, -46.5 }, new PointR(-23.5, -46.5, "KM 80"));
            KDTree<PointR> r1 = PointCalculations.pTreeReferencias1, r2 = PointCalculations.pTreeReferencias2;
            // Both reference trees get the same tree, so the answer does not depend on which one
            // idTabela selects.
            PointCalculations.pTreeReferencias1 = ativa;
            PointCalculations.pTreeReferencias2 = ativa;
            double distancia = 0;
            Assert.Equal("KM 80", PointCalculations.ReferenciaMaisProxima(new PointR(-23.4, -46.6, ""), ref distancia).Nome);
            // The distance returned is squared: 0.1² + 0.1² = 0.02 to KM 80, against 0.52 to KM
            // 10.
            Assert.Equal(0.02, distancia, 6);
            PointCalculations.pTreeReferencias1 = r1;
            PointCalculations.pTreeReferencias2 = r2;
        }
        finally
        {
            PointCalculations.pTreeCidades = cidades;
        }
    }

    [Fact]
    public void ArvoreDaOsVizinhosEmOrdemDentroDoLimite()
    {
        KDTree<int> arvore = new KDTree<int>(2);
        // A fixed seed makes the 300 points, and so the expected order, repeat on every run.
        System.Random r = new System.Random(5);
        double[][] pontos = new double[300][];
        for (int i = 0; i < pontos.Length; i++)
        {
            pontos[i] = new[] { r.NextDouble() * 10, r.NextDouble() * 10 };
            arvore.AddPoint(pontos[i], i);
        }
        double[] alvo = { 4.2, 6.1 };
        SquareEuclideanDistanceFunction f = new SquareEuclideanDistanceFunction();
        System.Collections.Generic.List<int> esperado = new System.Collections.Generic.List<int>();
        for (int i = 0; i < pontos.Length; i++) esperado.Add(i);
        esperado.Sort((a, b) => f.Distance(alvo, pontos[a]).CompareTo(f.Distance(alvo, pontos[b])));

        // A threshold of -1 sets no limit, so exactly five results come back, nearest first.
        NearestNeighbour<int> vizinhos = arvore.NearestNeighbors(alvo, 5, -1);
        for (int k = 0; k < 5; k++)
        {
            Assert.True(vizinhos.MoveNext());
            Assert.Equal(esperado[k], vizinhos.Current);
            Assert.Equal(f.Distance(alvo, pontos[esperado[k]]), vizinhos.CurrentDistance);
        }
        Assert.False(vizinhos.MoveNext());

        // A threshold keeps only the points within it.
        double limite = f.Distance(alvo, pontos[esperado[2]]);
        int n = 0;
        for (vizinhos = arvore.NearestNeighbors(alvo, 10, limite); vizinhos.MoveNext(); n++) { }
        // The limit equals the third-nearest distance and three points come back, so a point
        // exactly at the limit is kept.
        Assert.Equal(3, n);
    }
}
