namespace brabetra.Data
{
    /// <summary>
    /// Implicit values 0 through 6 follow declaration order, so reordering changes stored numbers.
    /// </summary>
    enum BiaSegmentName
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
