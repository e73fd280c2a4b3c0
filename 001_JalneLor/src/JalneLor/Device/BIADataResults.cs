/*
 * Holds one body-composition result. Measured inputs are plain properties, and each derived figure
 * is recomputed from them on every read, with nothing cached or validated.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace JalneLor.Device
{
    internal class BIADataResults
    {
        public string ID { get; set; }
        public DateTime Date { get; set; }
        /// <summary>
        /// Weight starts at 0, and every percentage figure divides by it, so an unset weight gives
        /// Infinity or NaN for those figures instead of an exception.
        /// </summary>
        public float Weight { get; set; } = 0;

        public float HeightCm { get; set; }
        public float Age { get; set; }

        public Pohlavi Gender { get; set; }

        public float ECW { get; set; }

        /// <summary>
        /// ICW also drives Protein (0.4336 × ICW − 0.0379) and BCM (ICW + Protein): an ICW of 25
        /// gives a Protein of 10.80 and a BCM of 35.80.
        /// </summary>
        public float ICW { get; set; }

        /// <summary>
        /// TBW is never stored; it always equals ECW + ICW.
        /// </summary>
        public float TBW { get { return ECW + ICW; } }

        public float TBW50 { get; set; }

        public float Fat { get; set; }

        public float ArmFat { get; set; }

        public float TrunkFat { get; set; }

        public float LegFat { get; set; }

        public float VisceralFat { get; set; }


        public float Muscle { get; set; }

        public float ArmMuscle { get; set; }

        public float TrunkMuscle { get; set; }

        public float LegMuscle { get; set; }

        public float BMR { get; set; }

        public float? LeftArmMuscle { get; set; }
        public float? RightArmMuscle { get; set; }
        public float? LeftLegMuscle { get; set; }
        public float? RightLegMuscle { get; set; }

        public float? LeftArmFat { get; set; }
        public float? RightArmFat { get; set; }
        public float? LeftLegFat { get; set; }
        public float? RightLegFat { get; set; }

        public string Message { get; set; }

        public bool IsOK { get; set; } = false;

        //CALCULATED FIELDS
        public float FFM => Weight - Fat;

        //přibližný výpočet
        public float BCM => ICW + Protein;

        //přibližný výpočet
        public float Protein => 0.4336f * ICW - 0.0379f;

        //na Weight
        public float FatPrc => Fat / Weight * 100;

        //na Weight
        public float MusclePrc => Muscle / Weight * 100;

        //na Weight
        public float TBWPrc => TBW / Weight * 100;

        //na Weight
        public float ECWPrc => ECW / Weight * 100;

        //na Weight
        public float ICWPrc => ICW / Weight * 100;

        //na Weight
        public float FFMPrc => FFM / Weight * 100;

        public float BATH => FFM - TBW;

        /// <summary>
        /// HeightCm is converted to metres and squared, so 80 kg at 180 cm gives 80 / 3.24 ≈ 24.7.
        /// </summary>
        public float BMI => Weight / ((HeightCm / 100f) * (HeightCm / 100f));

        public float BMR_KJ => BMR * 4.184f;

        /// <summary>
        /// Solves the linear BMR formula for age and clamps the answer to 18–90. For example, a man
        /// of 80 kg and 180 cm with a BMR of 1750 gives (800 + 1125 + 5 − 1750) / 5 = 36.
        /// </summary>
        public float MetabolicAge
        {
            get
            {
                double result = 0;
                // Výpočet pro muže
                if (this.Gender == Pohlavi.Muz)
                {
                    result = (((10 * Weight) + (6.25 * HeightCm) + 5 - BMR) / 5);
                }
                // Výpočet pro ženy - pokud je pohlaví 0, budu to brát, jako žena. Tester si tím bude muset projít, ale nechci v tom nechat nedefinovaného pohlaví
                else
                {
                    // Any gender other than Pohlavi.Muz takes this branch, which uses −161 in
                    // place of +5.
                    result = (((10 * Weight) + (6.25 * HeightCm) - 161 - BMR) / 5);
                }
                return (float)Math.Max(Math.Min(90, result), 18);
            }
        }
    }
}
