namespace JalneLor.Analysis.Ecg;

/// <summary>
/// Blok signálu (2 s, krok 1 s) pro hodnocení jakosti EKG.
/// </summary>
public class EcgBlock
{
    /// <summary>Index prvního vzorku bloku.</summary>
    public int Start { get; set; }
    /// <summary>Podíl saturovaných vzorků.</summary>
    public double Rail { get; set; }
    /// <summary>Podíl opakovaných (plochých) vzorků.</summary>
    public double Flat { get; set; }
    /// <summary>Podíl síťového rušení ve spektru.</summary>
    public double Mains { get; set; }
    /// <summary>Rozkmit signálu pro detekci (1.–99. percentil).</summary>
    public double Amp { get; set; }
    /// <summary>Fyzikálně přijatelný signál (elektrody, kabely, ADC).</summary>
    public bool Physical { get; set; }
    /// <summary>Blok je hodnotitelný.</summary>
    public bool Usable { get; set; }
    /// <summary>Počet přijatých tepů v bloku.</summary>
    public int NAcc { get; set; }
    /// <summary>Počet zamítnutých kandidátů v bloku.</summary>
    public int NRej { get; set; }
    /// <summary>Průměrná shoda tepů s šablonou (NCC).</summary>
    public double Score { get; set; }
    /// <summary>Podíl označených (dlouhých, krátkých, chybějících, nadbytečných) intervalů.</summary>
    public double Flagged { get; set; }
}
