/*
 * Wraps one camera property code for the screen, holding its readable name, its hex code, the last
 * value read and a pending new value. The reads, the writes and the status messages all go through
 * the owning CameraControlViewModel. Applying a value writes it, reports it, then reads the
 * property back.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using OblaVo.Desktop.Infrastructure;
using OblaVo.Desktop.Services;

namespace OblaVo.Desktop.ViewModels;

/// <summary>
/// Uma função classificada (play, flash, programa…), pronta para a tela
/// desenhar com um nome humano.
/// </summary>
public sealed class CameraFuncaoViewModel : ObservableObject
{
    private readonly CameraControlViewModel _dono;

    /// <summary>
    /// Shows "-" until the first read.
    /// </summary>
    private string _valor = "-";
    private string _novoValor = string.Empty;

    public CameraFuncaoViewModel(CameraControlViewModel dono, uint codigo)
    {
        _dono = dono;
        Codigo = codigo;
        Nome = OblaVoCameraControlService.NomeDaPropriedade(codigo);
        // Code 5 becomes "0x0005": four uppercase hex digits, regardless of culture.
        CodigoTexto = "0x" + codigo.ToString("X4", CultureInfo.InvariantCulture);

        LerCommand = new AsyncRelayCommand(
            LerAsync,
            () => true,
            excecao => _dono.Dizer($"Não deu certo: {excecao.Message}"));

        AplicarCommand = new AsyncRelayCommand(
            AplicarAsync,
            () => _novoValor.Trim().Length > 0,
            excecao => _dono.Dizer($"Não deu certo: {excecao.Message}"));
    }

    public uint Codigo { get; }

    public string Nome { get; }

    public string CodigoTexto { get; }

    public string Valor
    {
        get => _valor;
        private set => SetProperty(ref _valor, value);
    }

    public string NovoValor
    {
        get => _novoValor;
        set
        {
            if (SetProperty(ref _novoValor, value))
            {
                // Rechecks the apply guard so the button follows the text.
                AplicarCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public AsyncRelayCommand LerCommand { get; }

    public AsyncRelayCommand AplicarCommand { get; }

    public async Task LerAsync()
    {
        try
        {
            Valor = await _dono.LerValorAsync(Codigo);
            _dono.AtualizarBateriaEZoom();
        }
        catch (System.Exception excecao)
        {
            // A failed read is shown as the value rather than thrown, so the read-back after
            // applying never reaches the command's error handler.
            Valor = $"não respondeu ({excecao.Message})";
        }
    }

    private async Task AplicarAsync()
    {
        await _dono.EscreverValorAsync(Codigo, _novoValor);
        _dono.Dizer($"{Nome} enviado para a câmera.");
        await LerAsync();
    }
}
