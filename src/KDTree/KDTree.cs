namespace KDTree
{
    /// <summary>
    /// A k-dimensional tree: each node holds one point and its value, and splits its subtree on
    /// one dimension (depth modulo the dimensions). Each node also keeps the rectangle that bounds
    /// its whole subtree, so that a search can skip subtrees that cannot hold a nearer point.
    /// </summary>
    public class KDTree<T>
    {
        internal readonly int Dimensoes;
        internal readonly int Divisao;
        internal double[] Ponto;
        internal T Valor;
        internal KDTree<T> Esquerda;
        internal KDTree<T> Direita;
        internal double[] Minimo;
        internal double[] Maximo;

        public KDTree(int dimensoes) : this(dimensoes, 0)
        {
        }

        private KDTree(int dimensoes, int divisao)
        {
            Dimensoes = dimensoes;
            Divisao = divisao;
        }

        public void AddPoint(double[] point, T value)
        {
            KDTree<T> no = this;
            while (no.Ponto != null)
            {
                for (int i = 0; i < Dimensoes; i++)
                {
                    if (point[i] < no.Minimo[i]) no.Minimo[i] = point[i];
                    if (point[i] > no.Maximo[i]) no.Maximo[i] = point[i];
                }
                int proxima = (no.Divisao + 1) % Dimensoes;
                if (point[no.Divisao] < no.Ponto[no.Divisao])
                    no = no.Esquerda ?? (no.Esquerda = new KDTree<T>(Dimensoes, proxima));
                else
                    no = no.Direita ?? (no.Direita = new KDTree<T>(Dimensoes, proxima));
            }
            no.Ponto = (double[])point.Clone();
            no.Valor = value;
            no.Minimo = (double[])point.Clone();
            no.Maximo = (double[])point.Clone();
        }

        /// <summary>
        /// The count points nearest to point, nearest first, by squared euclidean distance. A
        /// threshold of -1 sets no limit; otherwise only points within it are given.
        /// </summary>
        public NearestNeighbour<T> NearestNeighbors(double[] point, int count, double threshold)
        {
            return new NearestNeighbour<T>(this, point, new SquareEuclideanDistanceFunction(), count, threshold);
        }
    }
}
