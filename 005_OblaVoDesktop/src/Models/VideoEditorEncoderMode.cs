/*
 * Five encoder choices; CpuH264 is zero, not the GPU-then-CPU mode.
 */
namespace OblaVo.Desktop.Models;

public enum VideoEditorEncoderMode
{
    CpuH264,
    AutoGpuThenCpu,
    NvidiaNvenc,
    IntelQuickSync,
    AmdAmf
}
