/*
 * Takes an async operation producing T and yields a Task of that T.
 */
namespace OblaVo.Desktop.Services;

public interface ICaptureLocalOperationGate
{
    Task<T> RunWhenCaptureIdleAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken token);
}
