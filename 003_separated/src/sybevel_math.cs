/*
 * Estimates body composition from segment impedances measured at three frequencies. Each estimator
 * scales its inputs to z-scores, runs them through a tanh layer of five neurons and linear
 * outputs, then rescales and clamps each result. Every weight, bias, mean, scale and limit is read
 * by position from EmbeddedData. Each estimator owns its own blocks of positions, but several
 * share the standardization block that starts at 198. Analyze gathers the impedances, calls the
 * estimators, and derives fat-free mass, cell mass and muscle from their outputs with linear
 * formulas. Any exception becomes a failed result.
 */
using System;
using System.Collections.Generic;
using brabetra.Data;

/// <summary>
/// Stateless. Every member is static and reads only its arguments and EmbeddedData.
/// </summary>
internal class BioimpedanceAnalyzer
{
    /// <summary>
    /// Builds a complete result from one measurement, or returns IsOK false with the exception's
    /// message.
    /// </summary>
    internal static BIADataResults Analyze(BIAData input)
    {
        try
        {
            float heightCm = input.HeightCm;
            float weight = input.WeightKg;
            float age = input.Age;
            Pohlavi sex = input.Sex;
            // Height in centimetres squared is the only height feature the models see.
            double squared_height = heightCm * heightCm;

            // Side-specific impedances feed the left and right muscle and fat estimates. The trunk
            // values are shared by every estimator.
            double left_arm_100 = input.ReconstructImpedance(BiaSegmentName.LeftArm, Frequency.Impedance100kHz);
            double left_arm_50 = input.ReconstructImpedance(BiaSegmentName.LeftArm, Frequency.Impedance50kHz);
            double left_arm_5 = input.ReconstructImpedance(BiaSegmentName.LeftArm, Frequency.Impedance5kHz);
            double right_arm_100 = input.ReconstructImpedance(BiaSegmentName.RightArm, Frequency.Impedance100kHz);
            double right_arm_50 = input.ReconstructImpedance(BiaSegmentName.RightArm, Frequency.Impedance50kHz);
            double right_arm_5 = input.ReconstructImpedance(BiaSegmentName.RightArm, Frequency.Impedance5kHz);
            double left_leg_100 = input.ReconstructImpedance(BiaSegmentName.LeftLeg, Frequency.Impedance100kHz);
            double left_leg_50 = input.ReconstructImpedance(BiaSegmentName.LeftLeg, Frequency.Impedance50kHz);
            double left_leg_5 = input.ReconstructImpedance(BiaSegmentName.LeftLeg, Frequency.Impedance5kHz);
            double right_leg_100 = input.ReconstructImpedance(BiaSegmentName.RightLeg, Frequency.Impedance100kHz);
            double right_leg_50 = input.ReconstructImpedance(BiaSegmentName.RightLeg, Frequency.Impedance50kHz);
            double right_leg_5 = input.ReconstructImpedance(BiaSegmentName.RightLeg, Frequency.Impedance5kHz);
            double trunk_100 = input.ReconstructImpedance(BiaSegmentName.Trunk, Frequency.Impedance100kHz);
            double trunk_50 = input.ReconstructImpedance(BiaSegmentName.Trunk, Frequency.Impedance50kHz);
            double trunk_5 = input.ReconstructImpedance(BiaSegmentName.Trunk, Frequency.Impedance5kHz);

            // Arm and leg impedances are the mean of both sides. For example, a left arm of 300
            // and a right arm of 320 give 310. These means feed the water, whole-body fat and
            // visceral models.
            double arm_100 = (input.ReconstructImpedance(BiaSegmentName.LeftArm, Frequency.Impedance100kHz) + input.ReconstructImpedance(BiaSegmentName.RightArm, Frequency.Impedance100kHz)) / 2.0;
            double arm_50 = (input.ReconstructImpedance(BiaSegmentName.LeftArm, Frequency.Impedance50kHz) + input.ReconstructImpedance(BiaSegmentName.RightArm, Frequency.Impedance50kHz)) / 2.0;
            double arm_5 = (input.ReconstructImpedance(BiaSegmentName.LeftArm, Frequency.Impedance5kHz) + input.ReconstructImpedance(BiaSegmentName.RightArm, Frequency.Impedance5kHz)) / 2.0;
            double leg_100 = (input.ReconstructImpedance(BiaSegmentName.LeftLeg, Frequency.Impedance100kHz) + input.ReconstructImpedance(BiaSegmentName.RightLeg, Frequency.Impedance100kHz)) / 2.0;
            double leg_50 = (input.ReconstructImpedance(BiaSegmentName.LeftLeg, Frequency.Impedance50kHz) + input.ReconstructImpedance(BiaSegmentName.RightLeg, Frequency.Impedance50kHz)) / 2.0;
            double leg_5 = (input.ReconstructImpedance(BiaSegmentName.LeftLeg, Frequency.Impedance5kHz) + input.ReconstructImpedance(BiaSegmentName.RightLeg, Frequency.Impedance5kHz)) / 2.0;

            var water = EstimateWaterVolumes(weight, squared_height, arm_100, arm_50, arm_5, leg_100, leg_50, leg_5, trunk_100, trunk_50, trunk_5);
            var limb_water = EstimateLimbWater(weight, squared_height, arm_100, arm_50, arm_5, leg_100, leg_50, leg_5, trunk_100, trunk_50, trunk_5);
            // The left and right runs use the same model as each other, differing only in which
            // arm and leg impedances they receive.
            var left_muscle = EstimateMuscleSegments(weight, squared_height, left_arm_100, left_arm_50, left_arm_5, left_leg_100, left_leg_50, left_leg_5, trunk_100, trunk_50, trunk_5);
            var right_muscle = EstimateMuscleSegments(weight, squared_height, right_arm_100, right_arm_50, right_arm_5, right_leg_100, right_leg_50, right_leg_5, trunk_100, trunk_50, trunk_5);
            var fat = EstimateFatSegments(weight, squared_height, arm_100, arm_50, arm_5, leg_100, leg_50, leg_5, trunk_100, trunk_50, trunk_5);
            var left_fat = EstimateFatSegments(weight, squared_height, left_arm_100, left_arm_50, left_arm_5, left_leg_100, left_leg_50, left_leg_5, trunk_100, trunk_50, trunk_5);
            var right_fat = EstimateFatSegments(weight, squared_height, right_arm_100, right_arm_50, right_arm_5, right_leg_100, right_leg_50, right_leg_5, trunk_100, trunk_50, trunk_5);
            // The sex value is cast to byte and then passed as a plain number, so it is
            // standardized like any other input.
            var visceral = EstimateVisceralFat(weight, squared_height, arm_100, arm_50, arm_5, leg_100, leg_50, leg_5, trunk_100, trunk_50, trunk_5, age, (byte)sex);

            // Total water comes from its own model. The two water compartments come from the
            // limb-water model in the order ECW, ICW.
            double tbw = water[0];
            double ecw = limb_water[0];
            double icw = limb_water[1];
            double limb_sum = ecw + icw;
            // Fat-free mass is linear in ECW plus ICW, and fat is whatever weight remains. If the
            // fat-free estimate exceeds weight, fat becomes negative.
            double fat_free = EmbeddedData.GetDouble(1) * limb_sum + EmbeddedData.GetDouble(2);
            double fat_mass = weight - fat_free;
            double body_cell = EmbeddedData.GetDouble(3) * limb_sum - EmbeddedData.GetDouble(4);
            double muscle = EmbeddedData.GetDouble(7) * icw - EmbeddedData.GetDouble(8);
            // This is a double division, so a body_cell of zero gives infinity or NaN instead of
            // throwing.
            double muscle_ratio = muscle / body_cell;
            // The leg factor is the arm factor times a further constant, so both scale with
            // muscle_ratio.
            double arm_factor = muscle_ratio * EmbeddedData.GetDouble(9);
            double leg_factor = arm_factor * EmbeddedData.GetDouble(10);
            // Position 0 of a segment list is the arm, and position 2 is the leg.
            double left_arm_muscle = arm_factor * left_muscle[0];
            double right_arm_muscle = arm_factor * right_muscle[0];
            double left_leg_muscle = leg_factor * left_muscle[2];
            double right_leg_muscle = leg_factor * right_muscle[2];
            // Trunk muscle is the remainder after the four limb muscles are taken from a scaled
            // whole-body figure.
            double trunk_muscle = body_cell * EmbeddedData.GetDouble(11) * muscle_ratio - left_arm_muscle - right_arm_muscle - left_leg_muscle - right_leg_muscle;

            // For Pohlavi.Female, VisceralFat takes a stored constant instead of the model output.
            // ArmFat and LegFat double the model's per-limb value, which comes from averaged
            // impedances, to cover both limbs.
            var results = new BIADataResults
            {
                IsOK = true,
                Age = age,
                HeightCm = heightCm,
                Weight = weight,
                Gender = sex,

                Fat = (float)fat_mass,
                ECW = (float)ecw,
                ICW = (float)icw,
                TBW50 = (float)tbw,
                Muscle = (float)muscle,
                VisceralFat = sex == Pohlavi.Female ? EmbeddedData.GetFloat(0) : (float)visceral[0],

                ArmMuscle = (float)(left_arm_muscle + right_arm_muscle),
                LegMuscle = (float)(left_leg_muscle + right_leg_muscle),
                TrunkMuscle = (float)trunk_muscle,
                ArmFat = (float)(fat[0] * 2.0),
                LegFat = (float)(fat[2] * 2.0),
                TrunkFat = (float)fat[1],

                BMR = (float)(EmbeddedData.GetDouble(12) + EmbeddedData.GetDouble(13) * fat_free),

                Message = "Výpočet BIA OK",
                Date = DateTime.Now,
                ID = "SYBEVEL",

                LeftArmMuscle = (float)left_arm_muscle,
                RightArmMuscle = (float)right_arm_muscle,
                LeftLegMuscle = (float)left_leg_muscle,
                RightLegMuscle = (float)right_leg_muscle,
                LeftArmFat = (float)left_fat[0],
                RightArmFat = (float)right_fat[0],
                LeftLegFat = (float)left_fat[2],
                RightLegFat = (float)right_fat[2]
            };

            return results;
        }
        catch (Exception ex)
        {
            // Every other field keeps its default value, so callers must check IsOK.
            return new BIADataResults
            {
                Message = ex.GetError(),
                IsOK = false
            };
        }
    }

    /// <summary>
    /// Uses eight inputs and leaves out all 5 kHz values. Standardization takes positions 14 to 29,
    /// the hidden layer 30 to 74 and the output 75 to 80.
    /// </summary>
    internal static List<double> EstimateWaterVolumes(double weight, double squared_height, double praw_arm_100, double praw_arm_50, double praw_arm_5, double praw_leg_100, double praw_leg_50, double praw_leg_5, double praw_tro_100, double praw_tro_50, double praw_tro_5)
    {
        double[] inputs = Standardize(14, weight, squared_height, praw_arm_100, praw_arm_50, praw_leg_100, praw_leg_50, praw_tro_100, praw_tro_50);
        double[] hidden = Hidden(30, 5, inputs);

        // Rescaling reads its range and minimum at 83 and 84. The clamp limits are at 85 and 86.
        double water = Clamp(Rescale(Weighted(75, hidden), 83), 85, 86);

        return new List<double> { water };
    }

    /// <summary>
    /// Returns arm, trunk and leg, in that order. Its eleven inputs use positions 87 to 108, and
    /// its hidden layer, with a stride of 12, uses 109 to 168.
    /// </summary>
    internal static List<double> EstimateFatSegments(double weight, double squared_height, double praw_arm_100, double praw_arm_50, double praw_arm_5, double praw_leg_100, double praw_leg_50, double praw_leg_5, double praw_tro_100, double praw_tro_50, double praw_tro_5)
    {
        double[] inputs = Standardize(87, weight, squared_height, praw_arm_100, praw_arm_50, praw_arm_5, praw_leg_100, praw_leg_50, praw_leg_5, praw_tro_100, praw_tro_50, praw_tro_5);
        double[] hidden = Hidden(109, 5, inputs);

        // The outputs start six apart, at 169, 175 and 181, because each needs one bias and five
        // weights.
        double arm = Clamp(Rescale(Weighted(169, hidden), 187), 193, 194);
        double trunk = Clamp(Rescale(Weighted(175, hidden), 189), 193, 195);
        double leg = Clamp(Rescale(Weighted(181, hidden), 191), 196, 197);

        return new List<double> { arm, trunk, leg };
    }

    /// <summary>
    /// Has the same layout as the fat model but reads the shared standardization block at 198, with
    /// the hidden layer at 220 to 279.
    /// </summary>
    internal static List<double> EstimateMuscleSegments(double weight, double squared_height, double praw_arm_100, double praw_arm_50, double praw_arm_5, double praw_leg_100, double praw_leg_50, double praw_leg_5, double praw_tro_100, double praw_tro_50, double praw_tro_5)
    {
        double[] inputs = Standardize(198, weight, squared_height, praw_arm_100, praw_arm_50, praw_arm_5, praw_leg_100, praw_leg_50, praw_leg_5, praw_tro_100, praw_tro_50, praw_tro_5);
        double[] hidden = Hidden(220, 5, inputs);

        double arm = Clamp(Rescale(Weighted(280, hidden), 298), 82, 304);
        double trunk = Clamp(Rescale(Weighted(286, hidden), 300), 85, 305);
        double leg = Clamp(Rescale(Weighted(292, hidden), 302), 306, 197);

        return new List<double> { arm, trunk, leg };
    }

    /// <summary>
    /// Extends the shared eleven standardized inputs with age and the sex value. Each has its own
    /// mean and scale, at 307 and 309. That gives thirteen inputs, so the hidden stride is 14 and
    /// the layer spans 311 to 380.
    /// </summary>
    internal static List<double> EstimateVisceralFat(double weight, double squared_height, double praw_arm_100, double praw_arm_50, double praw_arm_5, double praw_leg_100, double praw_leg_50, double praw_leg_5, double praw_tro_100, double praw_tro_50, double praw_tro_5, double age, double egender)
    {
        var inputs = new List<double>(Standardize(198, weight, squared_height, praw_arm_100, praw_arm_50, praw_arm_5, praw_leg_100, praw_leg_50, praw_leg_5, praw_tro_100, praw_tro_50, praw_tro_5));
        inputs.Add(Standardize(age, 307));
        inputs.Add(Standardize(egender, 309));
        double[] hidden = Hidden(311, 5, inputs.ToArray());

        // One output with its bias at 381, followed by five weights.
        double visceral = Clamp(Rescale(Weighted(381, hidden), 387), 388, 389);

        return new List<double> { visceral };
    }

    /// <summary>
    /// Reuses the shared standardization but has its own hidden layer at 390 and its own output at
    /// 450.
    /// </summary>
    internal static List<double> EstimateTrunkMetrics(double weight, double squared_height, double praw_arm_100, double praw_arm_50, double praw_arm_5, double praw_leg_100, double praw_leg_50, double praw_leg_5, double praw_tro_100, double praw_tro_50, double praw_tro_5)
    {
        double[] inputs = Standardize(198, weight, squared_height, praw_arm_100, praw_arm_50, praw_arm_5, praw_leg_100, praw_leg_50, praw_leg_5, praw_tro_100, praw_tro_50, praw_tro_5);
        double[] hidden = Hidden(390, 5, inputs);

        double trunk = Clamp(Rescale(Weighted(450, hidden), 456), 458, 459);

        return new List<double> { trunk };
    }

    /// <summary>
    /// Returns ECW first and ICW second. Analyze relies on this order.
    /// </summary>
    internal static List<double> EstimateLimbWater(double weight, double squared_height, double praw_arm_100, double praw_arm_50, double praw_arm_5, double praw_leg_100, double praw_leg_50, double praw_leg_5, double praw_tro_100, double praw_tro_50, double praw_tro_5)
    {
        double[] inputs = Standardize(198, weight, squared_height, praw_arm_100, praw_arm_50, praw_arm_5, praw_leg_100, praw_leg_50, praw_leg_5, praw_tro_100, praw_tro_50, praw_tro_5);
        double[] hidden = Hidden(460, 5, inputs);

        double ecw = Clamp(Rescale(Weighted(520, hidden), 532), 536, 537);
        double icw = Clamp(Rescale(Weighted(526, hidden), 534), 388, 305);

        return new List<double> { ecw, icw };
    }

    // (value - mean) / sd, with mean and sd stored at index and index + 1
    private static double Standardize(double value, int index)
    {
        // A stored scale of zero yields infinity or NaN.
        return (value - EmbeddedData.GetDouble(index)) / EmbeddedData.GetDouble(index + 1);
    }

    /// <summary>
    /// Each input takes two consecutive positions. With index 14, input 0 reads its mean and scale
    /// from 14 and 15, and input 3 reads from 20 and 21.
    /// </summary>
    private static double[] Standardize(int index, params double[] values)
    {
        double[] result = new double[values.Length];
        for (int k = 0; k < values.Length; k++)
        {
            // For example, a value of 170 with a mean of 160 and a scale of 10 becomes 1.0.
            result[k] = Standardize(values[k], index + 2 * k);
        }
        return result;
    }

    // bias at index, followed by one weight per input
    private static double Weighted(int index, params double[] inputs)
    {
        // With inputs x0 and x1, the result is bias + x0·w[index+1] + x1·w[index+2].
        double sum = EmbeddedData.GetDouble(index);
        for (int k = 0; k < inputs.Length; k++)
        {
            sum += inputs[k] * EmbeddedData.GetDouble(index + 1 + k);
        }
        return sum;
    }

    private static double[] Hidden(int index, int count, double[] inputs)
    {
        double[] result = new double[count];
        // Each neuron's block holds its bias plus one weight per input. With eight inputs, neuron
        // n starts at index + 9n.
        int stride = inputs.Length + 1;
        for (int n = 0; n < count; n++)
        {
            // Tanh keeps every hidden value strictly between -1 and 1.
            result[n] = Math.Tanh(Weighted(index + n * stride, inputs));
        }
        return result;
    }

    // range at index, minimum at index + 1
    private static double Rescale(double value, int index)
    {
        // Positions 81 and 82 are shared by every output. The value is shifted and scaled by them,
        // then mapped through this output's own range and minimum.
        return EmbeddedData.GetDouble(81) * (value + EmbeddedData.GetDouble(82)) * EmbeddedData.GetDouble(index) + EmbeddedData.GetDouble(index + 1);
    }

    private static double Clamp(double value, int lowerIndex, int upperIndex)
    {
        // The lower bound is applied first and the upper bound last. If a stored lower limit
        // exceeds the upper one, the result is always the upper limit.
        value = Math.Max(EmbeddedData.GetDouble(lowerIndex), value);
        return Math.Min(EmbeddedData.GetDouble(upperIndex), value);
    }
}
