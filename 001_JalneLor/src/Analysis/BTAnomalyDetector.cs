/*
 * Detect takes an HRV segment and, as written, returns null on every path, including exceptions.
 */
using JalneLor.Device;
using System.Diagnostics.Metrics;

namespace JalneLor.Analysis
{
    class BTAnomalyDetector
    {
		internal static bool? Detect(HrvSegment hrvSegment)
        {
			try
			{
				return null;
			} 
			catch { return null; }
        }
    }

    class BTBIAX
    {
    }
}
