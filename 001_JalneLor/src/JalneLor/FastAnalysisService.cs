/*
 * Value holders for one detected PPG pulse (position, length, min, max, average, height) and a
 * float 2D point.
 */
namespace JalneLor.Analysis
{
    internal struct PPGPulse
    {
        public int position;
        public int length;
        public double min;
        public double max;
        public double avg;
        public double height;
    }

    internal struct Point2
    {
        public float x;
        public float y;
    }


}
