/*
 * Runs a whole nearest-neighbour search on a KDTree in the constructor and keeps the result for
 * reading. Busca walks the tree depth first, taking the side of each split that holds the target
 * first. It skips any subtree whose bounding rectangle lies beyond the threshold, and, once
 * Quantidade points are kept, any subtree no nearer than the farthest kept point. Distancias and
 * Valores are parallel lists, kept in step and in ascending order of distance. Posicao starts at
 * -1, so MoveNext must come before Current or CurrentDistance.
 */
using System.Collections.Generic;

namespace KDTree
{
    /// <summary>
    /// The result of a nearest-neighbour search on a KDTree, read nearest first with MoveNext,
    /// Current and CurrentDistance (the distance that the distance function gives).
    /// </summary>
    public class NearestNeighbour<T>
    {
        private readonly DistanceFunctions Funcao;
        private readonly double[] Alvo;
        private readonly int Quantidade;
        private readonly double Limite;
        private readonly List<double> Distancias = new List<double>();
        private readonly List<T> Valores = new List<T>();
        private int Posicao = -1;

        public NearestNeighbour(KDTree<T> arvore, double[] point, DistanceFunctions distanceFunction, int count, double threshold)
        {
            Funcao = distanceFunction;
            Alvo = point;
            Quantidade = count;
            Limite = threshold;
            // A count of zero or less runs no search, so MoveNext returns false at once, and Busca
            // never reads Distancias[-1].
            if (count > 0) Busca(arvore);
        }

        private void Busca(KDTree<T> no)
        {
            if (no == null || no.Ponto == null) return;
            double limiteRet = Funcao.DistanceToRectangle(Alvo, no.Minimo, no.Maximo);
            if (Limite >= 0 && limiteRet > Limite) return;
            if (Distancias.Count == Quantidade && limiteRet >= Distancias[Quantidade - 1]) return;

            double d = Funcao.Distance(Alvo, no.Ponto);
            if ((Limite < 0 || d <= Limite) && (Distancias.Count < Quantidade || d < Distancias[Quantidade - 1]))
            {
                int i = Distancias.Count;
                while (i > 0 && Distancias[i - 1] > d) i--;
                Distancias.Insert(i, d);
                Valores.Insert(i, no.Valor);
                // Only one entry is inserted per node, so at most one extra, the farthest, is
                // dropped here to keep Quantidade.
                if (Distancias.Count > Quantidade)
                {
                    Distancias.RemoveAt(Quantidade);
                    Valores.RemoveAt(Quantidade);
                }
            }

            // The side of the split that holds the point first: its points are likely nearer.
            if (Alvo[no.Divisao] < no.Ponto[no.Divisao])
            {
                Busca(no.Esquerda);
                Busca(no.Direita);
            }
            else
            {
                Busca(no.Direita);
                Busca(no.Esquerda);
            }
        }

        public bool MoveNext()
        {
            if (Posicao + 1 >= Valores.Count) return false;
            Posicao++;
            return true;
        }

        public T Current
        {
            get { return Valores[Posicao]; }
        }

        public double CurrentDistance
        {
            get { return Distancias[Posicao]; }
        }
    }
}
