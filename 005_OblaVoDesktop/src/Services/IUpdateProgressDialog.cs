/*
 * A disposable progress sink that takes update progress models or plain message text.
 */
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public interface IUpdateProgressDialog : IDisposable
{
    void Report(ApplicationUpdateProgressUiModel progress);

    void SetMessage(string message);
}
