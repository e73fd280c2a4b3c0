/*
 * Body segments of a BIA measurement, with a separate whole-body value per side.
 */
namespace JalneLor.Device
{
    internal enum BiaSegmentName
    {
        LeftArm,
        RightArm,
        LeftLeg,
        RightLeg,
        Trunk,
        WholeBodyL,
        WholeBodyR
    }
}
