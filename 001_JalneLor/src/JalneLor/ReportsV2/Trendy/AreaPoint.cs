using OxyPlot;

namespace JalneLor.ReportsV2.Trendy;

public class AreaPoint : IDataPointProvider
{
    public AreaPoint() { }

    public AreaPoint(double x, double y, double x2, double y2, string customValue) {
        X = x;
        Y = y;
        X2 = x2;
        Y2 = y2;
        CustomValue = customValue;
    }

    public double X { get; set; }
    public double Y { get; set; }
    public double X2 { get; set; }
    public double Y2 { get; set; }


    public string CustomValue { get; set; }

    public DataPoint GetDataPoint() {
        return new DataPoint(X, Y);
    }
}
