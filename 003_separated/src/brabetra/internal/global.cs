using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.IO.Compression;

namespace brabetra.Data { 
internal class BIADataResults
{
    public string ID { get; set; }
    public DateTime Date { get; set; }
    public float Weight { get; set; }      // Body weight (kg)
    public float HeightCm { get; set; }       // Height (cm)
    public float Age { get; set; }            // Age (year)
    public Pohlavi Gender { get; set; }   // Gender

    public float ECW { get; set; }           // Extracellular water (L)
    public float ICW { get; set; }           // Intracellular water (L)
    public float TBW => ECW + ICW;           // Total body water (L)
    public float TBW50 { get; set; }         // Total body water at 50 kHz (L)

    public float Fat { get; set; }           // Body fat mass (kg)
    public float ArmFat { get; set; }        // Arm body fat mass (kg)
    public float TrunkFat { get; set; }      // Trunk body fat mass (kg)
    public float LegFat { get; set; }        // Leg body fat mass (kg)
    public float VisceralFat { get; set; }   // Visceral fat level (level)

    public float Muscle { get; set; }        // Body muscle mass (kg)
    public float ArmMuscle { get; set; }     // Arm muscle mass (kg)
    public float TrunkMuscle { get; set; }   // Trunk muscle mass (kg)
    public float LegMuscle { get; set; }     // Leg muscle mass (kg)
    public float BMR { get; set; }           // Basal metabolic rate (kcal)

    public float LeftArmMuscle { get; set; }   // Left Arm Muscle Mass (kg)
    public float RightArmMuscle { get; set; }  // Right Arm Muscle Mass (kg)
    public float LeftLegMuscle { get; set; }   // Left Leg Muscle Mass (kg)
    public float RightLegMuscle { get; set; }  // Right Leg Muscle Mass (kg)
    public float LeftArmFat { get; set; }      // Left Arm Body Fat Mass (kg)
    public float RightArmFat { get; set; }     // Right Arm Body Fat Mass (kg)
    public float LeftLegFat { get; set; }      // Left Leg Body Fat Mass (kg)
    public float RightLegFat { get; set; }     // Right Leg Body Fat Mass (kg)

    // Derived percentages
    public float FatPrc => (Fat / Weight) * 100; // Total Body Fat (%)
    public float MusclePrc => (Muscle / Weight) * 100; // Total Muscle Mass (%)
    public float TBWPrc => (TBW / Weight) * 100; // Total Body Water (%)
    public float ECWPrc => (ECW / TBW) * 100; // ECW (%)
    public float ICWPrc => (ICW / TBW) * 100; // ICW (%)
    public string Message { get; set; } // Message result
    public bool IsOK { get; set; }      // Result validity

}


internal class BIAData {
    public float Age { get; set; }

    public Pohlavi Sex { get; set; }

    public float HeightCm { get; set; }

    public float WeightKg { get; set; }

    public DateTime Time { get; set; }
    public Dictionary<BiaSegmentName, List<BiaImpedance>> Segments { get; set; }



        internal double ReconstructImpedance(BiaSegmentName seg, int frequencyCode)
        {
            int frequency;
            switch (frequencyCode)
            {
                case Frequency.Impedance5kHz:
                    frequency = 5000; break;
                case Frequency.Impedance100kHz:
                    frequency = 500000; break;
                default:
                    frequency = 50000; break;
            }

            var result = Segments[seg].First(x => x.Frequency == frequency).Impedance;
            switch (seg)
            {
                case brabetra.Data.BiaSegmentName.LeftArm:
                case brabetra.Data.BiaSegmentName.RightArm:
                    result *= (this.HeightCm * 1.853770571718e-3 + .870421073774778);
                    break;
                case brabetra.Data.BiaSegmentName.LeftLeg: 
                case brabetra.Data.BiaSegmentName.RightLeg: 
                    switch (frequency)
                    {
                        case 5000:
                            result *= (this.HeightCm * 7.82031473156e-4 + .911569699957493);
                            break;
                        case 50000:
                            result *= (this.HeightCm * 8.81607782781e-4 + .911869755906015);
                            break;
                        case 500000:
                            result *= (this.HeightCm * 1.159627979452e-3 + .880952049415288);
                            break;
                        default:
                            break;

                    }
                    break;
                case brabetra.Data.BiaSegmentName.Trunk:
                    result *= (this.HeightCm * 1.50112755738e-4 +  .852948019363272); 
                    break;
                default:
                    break;
            }

            return result;
        }

    internal byte[] GetAsBinary()
    {
        var json = JsonSerializer.Serialize(this);

        byte[] compressed;

        compressed = (Compressor.Compress(Encoding.UTF8.GetBytes(json)));

        return CryptoHelper.Encrypt(compressed, $"{DateTime.Now.Date.ToBinary()}".Trim(), "BIAData");
    }


    internal BIAData Create(byte[] data)
    {
        var decrypted = CryptoHelper.Decrypt(data, $"{DateTime.Now.Date.ToBinary()}".Trim(), "BIAData");


        var decompressed = (Compressor.Decompress(decrypted));



        var json = Encoding.UTF8.GetString(decompressed);

        return JsonSerializer.Deserialize<BIAData>(json);
    }
    }
}



namespace brabetra.Data {
internal class BiaImpedance
{

    public int Frequency { get; set; } // vždy celé číslo

    public double Impedance { get; set; } // impedance/Ω
    public double PhaseAngle { get; set; } // phase angle/°
    public double ReZ => Impedance * (float)Math.Cos(PhaseAngle * Math.PI / 180);
    public double ImZ => Impedance * (float)Math.Sin(PhaseAngle * Math.PI / 180);

       
    }
}
