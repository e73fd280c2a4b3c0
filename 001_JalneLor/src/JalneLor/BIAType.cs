/*
 * Numbers the BIA measurement layouts from 1, so zero matches no member.
 */
namespace JalneLor
{
    public enum BIAType
    {
        Segmental = 1,
        RawOnly = 2,
        SegmentalHorizontal = 3,
        SegmentalVertical = 4
    }

}
