/*
 * Two grip test types, Strength = 1 and Endurance = 2; zero matches neither.
 */
namespace JalneLor
{
    public enum DYNType
    {
        Strength = 1,
        Endurance = 2
    }

}
