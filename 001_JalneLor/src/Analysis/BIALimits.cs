/*
 * Holds the acceptance limits used to judge body-segment impedances at three frequencies, plus
 * range checks for subject weight, height and age. The limits are public static fields and are not
 * readonly, so any assignment changes them for every later check in the program.
 */
namespace JalneLor.Analysis
{
    class BIALimits
    {
        public static float Arm1k_low = 190;
        public static float Arm1k_high = 560;
        public static float Arm50k_low = 150;
        public static float Arm50k_high = 550;
        public static float Arm1m_low = 150;
        public static float Arm1m_high = 530;
        public static float Leg1k_low = 170;
        public static float Leg1k_high = 450;
        public static float Leg50k_low = 150;
        public static float Leg50k_high = 360;
        public static float Leg1m_low = 120;
        public static float Leg1m_high = 310;
        public static float Trunk1k_low = 11;
        public static float Trunk1k_high = 60;
        public static float Trunk50k_low = 10;
        public static float Trunk50k_high = 40;
        public static float Trunk1m_low = 7;
        public static float Trunk1m_high = 30;
        public static float WeightMin = 35;
        public static float WeightMax = 145;
        public static float HeightMin = 1.4f;
        public static float HeightMax = 2.05f;
        public static float AgeMin = 16;
        public static float AgeMax = 70;
        public static float ImbalanceThreshold = 50;
        public static float NoContact = 1000;
        /// <summary>
        /// ColeCalc compares the measured 5 kHz phase angle against this limit to decide whether to
        /// use its fitted model at all.
        /// </summary>
        public static float MaxPA5khz = 7;

        /// <summary>
        /// Both bounds are exclusive: a weight of exactly 35 or 145 is rejected while 35.1 passes,
        /// and height and age follow the same rule.
        /// </summary>
        public static bool IsAcceptableWeight(float weight) => weight < WeightMax && weight > WeightMin;

        public static bool IsAcceptableHeight(float height) => height < HeightMax && height > HeightMin;

        public static bool IsAcceptableAge(float age) => age < AgeMax &&  age > AgeMin;
    }
}
