using System;

namespace JalneLor.Analysis
{
    class CircleFit
    {
        const float M_PI = 3.14159265f;

        /* Given N 2D points, computes the circle that minimizes the sum of square distances between points and circle.
         * Each point holds its "x" and "y" coordinates.
         *
         * Returns: the number of iterations used on success
         *         -1 if failure due to no convergence in 256 iterations */
        public static int FitCircle(int N, Point2[] P, out float pa, out float pb, out float pr)
        {
            double A, B;
            double R = 0;
            int i, j;
            double SumX = 0, SumY = 0;

            for (i = 0; i < N; i++)
            {
                SumX += P[i].x;
                SumY += P[i].y;
            }
            // With N of zero these averages become NaN.
            SumX /= N;
            SumY /= N;

            //Initial estimate is at the center of mass
            A = SumX;
            B = SumY;

            // At most 256 passes. On failure the outputs still hold the last estimate.
            for (j = 0; j < 256; j++)
            {
                double U = 0;
                double a1 = 0, a2 = 0;

                double oldA = A, oldB = B;

                //Each iteration of the algorithm computes something like the center of mass of the data points located
                //on a circle centered at our current estimate and with radius equal to the mean distance.
                for (i = 0; i < N; i++)
                {
                    double Lx = P[i].x - A;
                    double Ly = P[i].y - B;

                    double L = Math.Sqrt(Lx * Lx + Ly * Ly);

                    // Points lying on the current center are skipped to avoid dividing by zero.
                    // They still count in N.
                    if (Math.Abs(L) > 0.000001)
                    {
                        U += L;
                        a1 -= Lx / L;
                        a2 -= Ly / L;
                    }
                }

                U /= N;
                a1 /= N;
                a2 /= N;

                // The new center is the centroid plus the mean radius times the mean unit vector
                // from the points toward the center.
                A = SumX + U * a1;
                B = SumY + U * a2;
                R = U;

                // Stopping on the first pass returns 0, so the result is the zero-based index of
                // the last pass.
                if (Math.Abs(A - oldA) <= 0.000001 && Math.Abs(B - oldB) <= 0.000001)
                {
                    break;
                }
            }

            pa = (float)A;
            pb = (float)B;
            pr = (float)R;

            if (j == 256)
                return (-1); //Didn't converge

            return (j);
        }

    }
}
