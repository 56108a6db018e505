/*
 * Presents the exam trash bin and its actions: listing, restoring, permanently deleting one exam
 * and purging exams past the retention period. Each action asks LixeiraService to do the work and
 * then reloads the list through CarregarAsync, so the screen always reflects the service after a
 * change. A shared busy flag, with AtualizarComandos, disables the restore, delete and purge
 * commands while any of them runs. Command failures are routed to MostrarErro, which writes the
 * message into Status instead of interrupting the user.
 */
using System.Collections.ObjectModel;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

public sealed class LixeiraViewModel : ObservableObject
{
    private readonly LixeiraService _lixeira;
    private readonly IUserDialogService _dialogService;
    private ProcedimentoLixeiraUiModel? _selecionado;
    private bool _ocupado;
    private string _status = "Carregando a lixeira...";
    private int _diasRetencao = LixeiraService.DiasPadrao;

    public LixeiraViewModel(LixeiraService lixeira, IUserDialogService dialogService)
    {
        _lixeira = lixeira ?? throw new ArgumentNullException(nameof(lixeira));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        // Restore and delete need a selected exam, and every command but refresh is blocked while
        // busy; MostrarErro is passed as each command's exception handler.
        AtualizarCommand = new AsyncRelayCommand(() => CarregarAsync(), onException: MostrarErro);
        RestaurarCommand = new AsyncRelayCommand(
            RestaurarAsync,
            () => _selecionado is not null && !_ocupado,
            onException: MostrarErro);
        ExcluirCommand = new AsyncRelayCommand(
            ExcluirAsync,
            () => _selecionado is not null && !_ocupado,
            onException: MostrarErro);
        LimparExpiradosCommand = new AsyncRelayCommand(
            LimparExpiradosAsync,
            () => !_ocupado,
            onException: MostrarErro);
    }

    public ObservableCollection<ProcedimentoLixeiraUiModel> Exames { get; } = [];

    public AsyncRelayCommand AtualizarCommand { get; }

    public AsyncRelayCommand RestaurarCommand { get; }

    public AsyncRelayCommand ExcluirCommand { get; }

    public AsyncRelayCommand LimparExpiradosCommand { get; }

    public ProcedimentoLixeiraUiModel? Selecionado
    {
        get => _selecionado;
        set
        {
            if (SetProperty(ref _selecionado, value))
            {
                RestaurarCommand.NotifyCanExecuteChanged();
                ExcluirCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public int DiasRetencao
    {
        get => _diasRetencao;
        // Out-of-range values are clamped rather than rejected, so 0 becomes 1 and 5000 becomes
        // 3650.
        set => SetProperty(ref _diasRetencao, Math.Clamp(value, 1, 3650));
    }

    public async Task CarregarAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so Exames and Status are
            // changed there after the await.
            var itens = await _lixeira.ListarAsync(cancellationToken: cancellationToken).ConfigureAwait(true);
            Exames.Clear();
            foreach (var item in itens)
            {
                Exames.Add(item);
            }

            // Each reload moves the selection to the first exam, or to null when the list is
            // empty, and the setter re-evaluates restore and delete.
            Selecionado = Exames.FirstOrDefault();
            Status = Exames.Count == 0
                ? "A lixeira esta vazia."
                : $"{Exames.Count} exame(s) na lixeira. Os arquivos de video/imagem nao sao apagados por aqui.";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            Status = "Nao consegui ler a lixeira: " + ex.Message;
        }
    }

    private async Task RestaurarAsync()
    {
        if (_selecionado is null)
        {
            return;
        }

        // The reload below replaces the selection, so the chosen exam is kept in a local for the
        // call and the final message.
        var escolhido = _selecionado;
        if (!_dialogService.Confirm(
            $"Devolver o exame de \"{escolhido.Paciente}\" para a lista?",
            "OblaVo"))
        {
            return;
        }

        // Setting the flag before notifying greys out the buttons for the whole operation; the
        // finally block clears it even when the call throws.
        _ocupado = true;
        AtualizarComandos();
        try
        {
            await _lixeira.RestaurarAsync(escolhido.IdProcedimento).ConfigureAwait(true);
            await CarregarAsync().ConfigureAwait(true);
            Status = $"Exame restaurado: {escolhido.Paciente}.";
        }
        finally
        {
            _ocupado = false;
            AtualizarComandos();
        }
    }

    private async Task ExcluirAsync()
    {
        if (_selecionado is null)
        {
            return;
        }

        var escolhido = _selecionado;
        if (!_dialogService.Confirm(
            $"Apagar de vez o exame de \"{escolhido.Paciente}\"?\n\n" +
            "O registro do exame e o laudo saem do sistema e NAO tem mais volta. " +
            "Os arquivos de video e imagem continuam no disco (para apagar os arquivos use a exclusao local).",
            "OblaVo"))
        {
            return;
        }

        _ocupado = true;
        AtualizarComandos();
        try
        {
            // The result pairs a success flag with a message, and the list is reloaded whether or
            // not the deletion succeeded.
            var resultado = await _lixeira.ExcluirDefinitivamenteAsync(escolhido.IdProcedimento).ConfigureAwait(true);
            await CarregarAsync().ConfigureAwait(true);
            Status = resultado.texto;
            if (!resultado.ok)
            {
                // A failed deletion is also shown in a dialog, because the status line alone could
                // be missed.
                _dialogService.ShowInformation(resultado.texto, "OblaVo");
            }
        }
        finally
        {
            _ocupado = false;
            AtualizarComandos();
        }
    }

    private async Task LimparExpiradosAsync()
    {
        _ocupado = true;
        AtualizarComandos();
        try
        {
            // The current retention value is used, and the returned count decides the message, so
            // 0 reports that nothing had expired.
            var removidos = await _lixeira.LimparExpiradosAsync(diasRetencao: _diasRetencao).ConfigureAwait(true);
            await CarregarAsync().ConfigureAwait(true);
            Status = removidos == 0
                ? "Nenhum exame passou do prazo de recuperacao."
                : $"{removidos} exame(s) apagado(s) por terem passado do prazo.";
        }
        finally
        {
            _ocupado = false;
            AtualizarComandos();
        }
    }

    private void AtualizarComandos()
    {
        RestaurarCommand.NotifyCanExecuteChanged();
        ExcluirCommand.NotifyCanExecuteChanged();
        LimparExpiradosCommand.NotifyCanExecuteChanged();
    }

    private void MostrarErro(Exception exception)
    {
        Status = "Nao consegui concluir: " + exception.Message;
    }
}
