using System;

namespace JalneLor
{
    /// <summary>
    /// Bits combine with |. HasFlag(NONE) is always true, so check all-OK by comparing to NONE.
    /// </summary>
    [Flags]
    public enum BTestFlags : UInt32
    {
        NONE = 0,       /* All is OK. */
        PANEL1 = 1 << 0,  /* Left arm results are OK, or have warning/error. */
        PANEL2 = 1 << 1,  /* Right arm results are OK, or have warning/error. */
        PANEL3 = 1 << 2,  /* Right leg results are OK, or have warning/error. */
        BIA_CHECK_WARNING = 1 << 3,  /* BIA Self-check encountered warning, but measurement can continue. */
        BIA_CHECK_ERROR = 1 << 4   /* BIA Self-check encountered error, and measurement cannot continue. */

    }

}
