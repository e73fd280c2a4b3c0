using System.Collections.Generic;

namespace JalneLor.Analysis.Ecg;

/// <summary>
/// Výsledek analýzy EKG.
/// </summary>
public class EcgAnalysisResult
{
    /// <summary>Surový signál.</summary>
    public double[] Raw { get; set; }
    /// <summary>Rekonstruovaný signál.</summary>
    public double[] Disp { get; set; }
    /// <summary>Detrendovaný signál.</summary>
    public double[] Det { get; set; }
    /// <summary>Převažující frekvence brumu.</summary>
    public double MainsHz { get; set; }
    /// <summary>Bloky analýzy.</summary>
    public List<EcgBlock> Blocks { get; set; }
    /// <summary>Detekce QRS komplexů.</summary>
    public QrsDetection Detection { get; set; }
    /// <summary>Všechny R vrcholy jako indexy vzorků v signálu.</summary>
    public int[] Beats { get; set; }
    /// <summary>Použité R vrcholy jako indexy vzorků v signálu.</summary>
    public int[] BeatsUsed { get; set; }
    /// <summary>Intervaly mezi sousedními R vrcholy.</summary>
    public List<NnInterval> Nn { get; set; }
    /// <summary>Intervaly použité pro výpočet výsledků.</summary>
    public List<NnInterval> Good { get; set; }
    /// <summary>Výsledek kontroly kvality EKG.</summary>
    public EcgQuality? Quality { get; set; }

    /// <summary>Srdeční frekvence.</summary>
    public double HR { get; set; }
    /// <summary>Standardní odchylka NN intervalů.</summary>
    public double SDNN { get; set; }
    /// <summary>Odmocnina průměru čtverců rozdílů sousedních intervalů.</summary>
    public double RMSSD { get; set; }
}
