
/*
 * Pairs encoder modes and transition kinds with display names; ToString returns Name, so list
 * controls show it.
 */
namespace OblaVo.Desktop.Models;

public sealed record VideoEditorEncoderOption(VideoEditorEncoderMode Mode, string Name, string Description)
{
    public override string ToString() => Name;
}

public sealed record VideoEditorTransitionOption(VideoEditorTransitionKind Kind, string Name, string Description)
{
    public override string ToString() => Name;
}
