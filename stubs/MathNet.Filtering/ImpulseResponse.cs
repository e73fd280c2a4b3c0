// Stands in for MathNet.Filtering.ImpulseResponse (package not served): the program asks only for finite (FIR) filters.
namespace MathNet.Filtering
{
    public enum ImpulseResponse
    {
        Finite
    }
}
