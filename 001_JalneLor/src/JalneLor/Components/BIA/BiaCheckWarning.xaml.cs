/*
 * Renders a BiaPlausibility check result as a coloured card and builds a short Czech summary line
 * for it. Show picks the card colour and icon from whether the result has errors, then lists the
 * findings, most severe first, as private Row items that carry text, brush and icon. BrushFor and
 * Summary are static, so the impedance chart reuses the same colours and wording without creating
 * this panel. Acknowledging hides the panel and then raises Acknowledged.
 */
using MaterialDesignThemes.Wpf;
using static JalneLor.Analysis.BiaPlausibility;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalneLor.Components.BIA;

/// <summary>
/// Panel s výsledkem kontroly naměřených impedancí. Detekce správnosti je
/// <see cref="Analysis.BiaPlausibility"/>; zde je jen zobrazení.
/// </summary>
public partial class BiaCheckWarning : UserControl
{
    /// <summary>Barvy podle závažnosti nálezu.</summary>
    public static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F));
    public static readonly Brush WarningBrush = new SolidColorBrush(Color.FromRgb(0xEF, 0x6C, 0x00));
    public static readonly Brush InfoBrush = new SolidColorBrush(Color.FromRgb(0x19, 0x76, 0xD2));
    public static readonly Brush OkBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));

    /// <summary>Uživatel potvrdil výsledek; panel se skryje.</summary>
    public event System.EventHandler? Acknowledged;

    public BiaCheckWarning()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the named elements exist before Show fills them.
    /// </summary>
    public BiaCheckWarning(Result result) : this()
    {
        Show(result);
    }

    /// <summary>Zobrazí výsledek kontroly. Barva rámu/ikony podle závažnosti.</summary>
    public void Show(Result result)
    {
        // The card has only two looks: any error gives ErrorBrush, and everything else gets
        // WarningBrush, even a result with only Info findings. Each row gets its own colour from
        // BrushFor.
        bool isError = result.HasErrors;
        Brush brush = isError ? ErrorBrush : WarningBrush;
        card.BorderBrush = brush;
        icon.Foreground = brush;
        icon.Kind = isError ? PackIconKind.AlertOctagon : PackIconKind.AlertCircle;
        txtTitle.Text = result.Title;
        txtTitle.Foreground = brush;
        txtAdvice.Text = result.Advice;
        // Sorting uses the underlying order of Severity, so the most severe findings come first
        // only if more severe kinds have higher values. Any severity other than Error or Warning
        // gets the information icon, and ToList builds the rows once for the list.
        lstFindings.ItemsSource = result.Findings
            .OrderByDescending(f => f.Severity)
            .Select(f => new Row
            {
                Text = f.Text,
                Brush = BrushFor(f.Severity),
                IconKind = f.Severity switch
                {
                    Severity.Error => PackIconKind.CloseCircle,
                    Severity.Warning => PackIconKind.Alert,
                    _ => PackIconKind.InformationOutline
                }
            })
            .ToList();
    }

    /// <summary>
    /// Unlike the card, this maps each of the three named severities to its own brush, and any
    /// other value falls through to OkBrush.
    /// </summary>
    public static Brush BrushFor(Severity s) => s switch
    {
        Severity.Error => ErrorBrush,
        Severity.Warning => WarningBrush,
        Severity.Info => InfoBrush,
        _ => OkBrush
    };

    /// <summary>
    /// Čitelný souhrn pro hlavičku karty. Chyby, upozornění a poznámky se počítají
    /// zvlášť, ať je patrné, co je kritické a co jen poznámka.
    /// </summary>
    public static string Summary(Result r)
    {
        // A null result gives an empty string instead of throwing.
        if (r is null) return "";
        int errors = r.Findings.Count(f => f.Severity == Severity.Error);
        int warnings = r.Findings.Count(f => f.Severity == Severity.Warning);
        int infos = r.Findings.Count(f => f.Severity == Severity.Info);
        // Findings of any other severity are not counted. The success text adds the number of
        // earlier measurements compared, but only when HistoryUsed is positive.
        if (errors == 0 && warnings == 0 && infos == 0)
            return "Kontrola impedancí: v pořádku" + (r.HistoryUsed > 0 ? $" (porovnáno s {r.HistoryUsed} dřívějšími měřeními)" : "");
        var parts = new List<string>();
        // Czech plural forms: 1 gives chyba, 2 to 4 give chyby, and 5 or more give chyb. For
        // example, 2 errors and 1 note give "Kontrola impedancí: 2 chyby, 1 poznámka".
        if (errors > 0)
            parts.Add($"{errors} {(errors == 1 ? "chyba" : errors < 5 ? "chyby" : "chyb")}");
        if (warnings > 0)
            parts.Add($"{warnings} {(warnings == 1 ? "upozornění" : "upozornění")}");
        if (infos > 0)
            parts.Add($"{infos} {(infos == 1 ? "poznámka" : infos < 5 ? "poznámky" : "poznámek")}");
        return "Kontrola impedancí: " + string.Join(", ", parts);
    }

    private void btnAck_Click(object sender, RoutedEventArgs e)
    {
        // The panel collapses before the event fires, so handlers already see it hidden.
        Visibility = Visibility.Collapsed;
        Acknowledged?.Invoke(this, System.EventArgs.Empty);
    }

    private void btnHelp_Click(object sender, RoutedEventArgs e)
    {
        Dialogs.OpenBrowser("https://wiki.vendor.example/wiki/bia/kontrola-spravnosti-mereni-podle-krivek-impedance/");
    }

    /// <summary>
    /// Exposes public properties because WPF binding reads item values from public properties.
    /// </summary>
    private class Row
    {
        public string Text { get; set; }
        public Brush Brush { get; set; }
        public PackIconKind IconKind { get; set; }
    }
}
