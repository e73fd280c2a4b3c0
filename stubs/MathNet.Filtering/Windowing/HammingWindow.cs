// Stands in for MathNet.Filtering.Windowing.HammingWindow (package not served): the symmetric Hamming window of Width
// points, computed by MathNet.Numerics' Window.Hamming.
using MathNet.Numerics;

namespace MathNet.Filtering.Windowing
{
    public class HammingWindow
    {
        private double[] values;

        public int Width { get; set; }

        public double this[int index] => values[index];

        public void Precompute()
        {
            values = Window.Hamming(Width);
        }
    }
}
