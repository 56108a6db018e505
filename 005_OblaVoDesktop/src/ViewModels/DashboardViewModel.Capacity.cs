namespace OblaVo.Desktop.ViewModels;

using OblaVo.Desktop.Models;

public sealed partial class DashboardViewModel
{
    /// <summary>
    /// Rebuilds both storage cards from the last disk read, the licence's cloud figures and the
    /// saved preset; a legacy client has no cloud quota to show.
    /// </summary>
    private void RebuildCapacity()
    {
        LocalStorage = DashboardStorage.Create(_localFree, _localTotal, _selectedPreset, _resolution, _localDetail);
        var license = _capacityLicense;
        CloudStorage = license.UploadAlwaysAllowed
            ? DashboardStorage.Legacy(_selectedPreset, _resolution, license.StorageDetailText)
            : DashboardStorage.Create(license.StorageRemainingBytes, license.StorageLimitBytes, _selectedPreset, _resolution, license.StorageDetailText, " na nuvem");
        OnPropertyChanged(nameof(ConsumptionSummary));
    }
}
