/*
 * Describes a cloud subscription plan for display and turns its limits and prices into Portuguese
 * text. A missing or non-positive storage limit or price falls back to "sob consulta" wording.
 * FeatureText joins the included items with the storage text.
 */
using System.Globalization;

namespace OblaVo.Desktop.Models;

public sealed record CloudPlanUiModel
{
    public required string Code { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = string.Empty;
    public long StorageLimitBytes { get; init; }
    public decimal? MonthlyPrice { get; init; }
    public decimal? AnnualPrice { get; init; }
    public int TrialDays { get; init; } = 7;
    public int TrialLocalRecordingHours { get; init; } = 10;
    public int TrialCloudRecordingHours { get; init; } = 10;
    public bool IncludesBoard { get; init; }
    public bool IncludesSoftware { get; init; } = true;

    public string StorageText => StorageLimitBytes <= 0 ? "armazenamento sob consulta" : FileSizeText.Format(StorageLimitBytes);

    /// <summary>
    /// Formatted with the pt-BR culture, so 49.9 becomes "R$ 49,90/mês". A null, zero or negative
    /// price uses the fallback text.
    /// </summary>
    public string MonthlyPriceText => MonthlyPrice is > 0
        ? "R$ " + MonthlyPrice.Value.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR")) + "/mês"
        : "mensal sob consulta";

    public string AnnualPriceText => AnnualPrice is > 0
        ? "R$ " + AnnualPrice.Value.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR")) + "/ano"
        : "anual sob consulta";

    public string TrialText => TrialDays > 0 ? $"{TrialDays} dias de teste" : "sem teste automático";

    /// <summary>
    /// Fixed text that does not read TrialDays or the trial hour properties.
    /// </summary>
    public string TrialQuotaText =>
        "7 dias grátis · 18 GB no computador + 18 GB na nuvem. Use também a webcam do notebook.";

    public string FeatureText
    {
        get
        {
            // Storage is always the last part. With both flags set the result is "placa + software
            // + " followed by StorageText, and with neither set it is StorageText alone.
            var parts = new List<string>();
            if (IncludesBoard) parts.Add("placa");
            if (IncludesSoftware) parts.Add("software");
            parts.Add(StorageText);
            return string.Join(" + ", parts);
        }
    }

    public override string ToString() => Name + " - " + StorageText;
}
