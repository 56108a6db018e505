namespace OblaVo.Desktop.Models;

/// <summary>Pedido de teste grátis enviado ao serviço de licenças.</summary>
public sealed record CloudTrialActivationRequest
{
    public string Name { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string Phone { get; init; } = string.Empty;
    public string PlanCode { get; init; } = string.Empty;
    public int LocalRecordingHours { get; init; }
    public int CloudRecordingHours { get; init; }
}

/// <summary>
/// RequiresActivationCode means the e-mail already has an account and its code must be entered.
/// </summary>
public sealed record CloudTrialActivationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string Email { get; init; } = string.Empty;
    public string ActivationCode { get; init; } = string.Empty;
    public bool RequiresActivationCode { get; init; }
    public required CloudLicenseUiModel License { get; init; }
}

public sealed record CloudActivationRecoveryRequest
{
    public string Email { get; init; } = string.Empty;
}

public sealed record CloudActivationRecoveryResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
}

public sealed record CloudFileListUiModel
{
    public required CloudLicenseUiModel License { get; init; }
    public IReadOnlyList<CloudFileUiModel> Files { get; init; } = [];
    public string Message { get; init; } = string.Empty;
}

/// <summary>Arquivo confirmado na nuvem; IsSelected marca os que a tela vai remover.</summary>
public sealed class CloudFileUiModel
{
    public long Id { get; init; }
    public long FileSizeBytes { get; init; }
    public bool IsSelected { get; set; }
}
