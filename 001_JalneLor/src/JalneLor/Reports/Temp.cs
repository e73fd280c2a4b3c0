/*
 * Declares an empty class with no members.
 */
using QRCoder;
using System.Drawing.Imaging;

namespace JalneLor.Reports
{
    class Temp
    {
       
    }
}
