using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using OblaVo.Desktop.Models;
using OblaVo.Desktop.Services;
using OblaVo.Desktop.ViewModels;

namespace OblaVo.Desktop.Views;

public partial class ReportView : UserControl
{
    // Seção do laudo por propriedade do modelo.
    private static readonly Dictionary<string, string> SecoesPorBinding = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Indicacao"] = "indicacao",
        ["Tecnica"] = "tecnica",
        ["Achados"] = "achados",
        ["Conclusao"] = "conclusao",
        ["Recomendacoes"] = "recomendacoes",
        ["Observacoes"] = "observacoes",
    };

    // Ativo durante a carga dos campos; evita regravar o modelo até o fim dela.
    private bool _carregandoEditores;

    public ReportView()
    {
        InitializeComponent();
        Loaded += OnTelaCarregada;
    }

    private ReportViewModel? ViewModel => DataContext as ReportViewModel;

    private void OnTelaCarregada(object sender, RoutedEventArgs eventArgs)
    {
        CarregarEditores();

        // Cada campo, ao receber o foco, vira a seção ativa do quadro de IA
        // e passa a tratar o atalho de expansão.
        foreach (var campo in EncontrarTextosDoLaudo(this))
        {
            // Loaded can fire again when the control is re-added to the tree, so each handler is
            // removed before it is added to keep exactly one subscription per field.
            campo.GotKeyboardFocus -= OnCampoLaudoGotFocus;
            campo.GotKeyboardFocus += OnCampoLaudoGotFocus;
            campo.PreviewKeyDown -= OnCampoLaudoKeyDown;
            campo.PreviewKeyDown += OnCampoLaudoKeyDown;
        }

        if (ViewModel != null)
        {
            // Same detach-then-attach pattern; if DataContext is not a ReportViewModel at load
            // time, no model changes are followed.
            ViewModel.PropertyChanged -= OnLaudoMudouNoModelo;
            ViewModel.PropertyChanged += OnLaudoMudouNoModelo;
        }
    }

    /// <summary>
    /// Quando uma seção do laudo muda no modelo, recarrega o editor correspondente
    /// se o texto dele for diferente.
    /// </summary>
    private void OnLaudoMudouNoModelo(object? sender, System.ComponentModel.PropertyChangedEventArgs eventArgs)
    {
        if (string.IsNullOrEmpty(eventArgs.PropertyName) || ViewModel is not { } modelo)
            return;

        // Only properties that map to a section trigger a reload; all other notifications are
        // ignored.
        if (!SecoesPorBinding.TryGetValue(eventArgs.PropertyName, out var secao))
            return;

        var campo = EncontrarTextosDoLaudo(this)
            .OfType<RichTextBox>()
            .FirstOrDefault(campo => string.Equals(SecaoDoCampo(campo), secao, StringComparison.OrdinalIgnoreCase));
        if (campo == null)
            return;

        // If the text is the same after normalization, the editor is left alone, so its caret and
        // formatting state are kept.
        var texto = modelo.TextoDaSecao(secao);
        // Compara em texto normalizado: a carga gravaria o mesmo conteúdo de volta no modelo.
        if (string.Equals(
                LaudoTextoRico.TextoSimples(LaudoTextoRico.DeFlowDocument(campo.Document)),
                LaudoTextoRico.TextoSimples(texto),
                StringComparison.Ordinal))
            return;

        // Replacing Document raises TextChanged, and GravarEditor would write the text back into
        // the model while this handler is still running; the flag blocks that until the finally.
        _carregandoEditores = true;
        try
        {
            campo.Document = LaudoTextoRico.ParaFlowDocument(texto);

            // Posiciona o cursor no final do texto gerado: o usuário continua digitando
            // de onde a IA parou, mesmo sem este campo ter recebido o foco antes.
            if (campo.Document.Blocks.LastBlock is { } ultimoBloco)
                campo.CaretPosition = ultimoBloco.ContentEnd;
        }
        finally
        {
            _carregandoEditores = false;
        }
    }

    /// <summary>
    /// Ao entrar em um campo, direciona os comandos do quadro de IA para a seção dele.
    /// </summary>
    private void OnCampoLaudoGotFocus(object sender, KeyboardFocusChangedEventArgs eventArgs)
    {
        // Only fields with a recognized section change the AI panel's target.
        if (sender is DependencyObject campo && SecaoDoCampo(campo) is { } secao)
            ViewModel?.DefinirSecaoAtiva(secao);
    }

    /// <summary>
    /// Atalhos curtos: Tab expande o atalho digitado na seção ativa. Sem atalho
    /// reconhecido o Tab segue o comportamento normal e o laudo fica intacto.
    /// </summary>
    private void OnCampoLaudoKeyDown(object sender, KeyEventArgs eventArgs)
    {
        if (eventArgs.Key != Key.Tab || ViewModel == null)
            return;

        // The shortcut is read from the model text of the active section, not from the focused
        // field, so the two must already be in sync. Tab is consumed only when a shortcut was
        // found.
        var trecho = LaudoAssistente.LerAtalho(ViewModel.TextoDaSecao(ViewModel.SecaoAtiva));
        if (string.IsNullOrWhiteSpace(trecho))
            return;

        ViewModel.ExpandirAtalhoCommand.Execute(null);
        eventArgs.Handled = true;
    }

    /// <summary>
    /// Seção do laudo que o campo edita: o Tag do RichTextBox ou o Binding do TextBox.
    /// </summary>
    private static string? SecaoDoCampo(DependencyObject campo)
    {
        // A RichTextBox is identified by its Tag, because it has no Text binding.
        if (campo is RichTextBox editor && editor.Tag is string tag && !string.IsNullOrWhiteSpace(tag))
            return tag;

        // A TextBox counts as a section field only when its Text binding path is a key in
        // SecoesPorBinding.
        if (campo is TextBox caixa
            && BindingOperations.GetBinding(caixa, TextBox.TextProperty)?.Path?.Path is { } propriedade
            && !string.IsNullOrWhiteSpace(propriedade)
            && SecoesPorBinding.TryGetValue(propriedade, out var secao))
            return secao;

        return null;
    }

    #region Barra de formatação

    private void OnFormatarNegrito(object sender, RoutedEventArgs eventArgs)
        => AplicarNoTrecho(trecho => LaudoTextoRico.Envolver(trecho, "b"));

    private void OnFormatarItalico(object sender, RoutedEventArgs eventArgs)
        => AplicarNoTrecho(trecho => LaudoTextoRico.Envolver(trecho, "i"));

    private void OnFormatarSublinhado(object sender, RoutedEventArgs eventArgs)
        => AplicarNoTrecho(trecho => LaudoTextoRico.Envolver(trecho, "u"));

    private void OnFormatarCor(object sender, RoutedEventArgs eventArgs)
    {
        // The colour comes from the button's Tag, for example "#C00000".
        var cor = (sender as FrameworkElement)?.Tag as string;
        AplicarNoTrecho(trecho => LaudoTextoRico.Envolver(trecho, "cor", LaudoTextoRico.NormalizarCor(cor)));
    }

    private void OnLimparFormatacao(object sender, RoutedEventArgs eventArgs)
        => AplicarNoTrecho(LaudoTextoRico.RemoverFormatacao);

    private void OnFormatarMarcador(object sender, RoutedEventArgs eventArgs)
        => AplicarNoTrecho(AplicarLista);

    private void OnFormatarNumerada(object sender, RoutedEventArgs eventArgs)
        => AplicarNoTrecho(AplicarListaNumerada);

    private void OnAumentarZoom(object sender, RoutedEventArgs eventArgs) => AjustarZoom(1);

    private void OnDiminuirZoom(object sender, RoutedEventArgs eventArgs) => AjustarZoom(-1);

    /// <summary>
    /// Aplica a transformação no trecho selecionado do campo em foco; sem seleção,
    /// na linha digitada pelo usuário no cursor.
    /// </summary>
    private void AplicarNoTrecho(Func<string, string> transformar)
    {
        if (CampoComFoco() is not { } campo)
            return;

        if (campo is RichTextBox editor)
        {
            // With no selection, the whole paragraph under the caret becomes the target.
            if (editor.Selection.IsEmpty && editor.CaretPosition.Paragraph is { } paragrafo)
                editor.Selection.Select(paragrafo.ContentStart, paragrafo.ContentEnd);
        }
        else if (campo is TextBox caixa && caixa.SelectionLength == 0)
        {
            // Only the selection this call makes is used; LerSelecao reads it next.
            LinhaDoCursor(caixa);
        }

        var selecionado = LerSelecao(campo);
        // An empty line or an empty field leaves the text unchanged.
        if (string.IsNullOrEmpty(selecionado))
            return;

        EscreverSelecao(campo, transformar(selecionado));
        // The toolbar button took focus, so focus goes back to the edited field.
        campo.Focus();
    }

    private static string LerSelecao(TextBoxBase campo) => campo switch
    {
        TextBox caixa => caixa.SelectedText,
        RichTextBox editor => TextoFormatado(editor.Selection),
        _ => string.Empty,
    };

    // The editor's selection is read in the stored inline format, with the formatting it has.
    private static string TextoFormatado(TextRange trecho)
    {
        var copia = new FlowDocument();
        CopiarConteudo(trecho, new TextRange(copia.ContentStart, copia.ContentEnd));
        return LaudoTextoRico.DeFlowDocument(copia);
    }

    private static void CopiarConteudo(TextRange origem, TextRange destino)
    {
        using var conteudo = new MemoryStream();
        origem.Save(conteudo, DataFormats.Xaml);
        conteudo.Position = 0;
        destino.Load(conteudo, DataFormats.Xaml);
    }

    private static void EscreverSelecao(TextBoxBase campo, string texto)
    {
        switch (campo)
        {
            case TextBox caixa:
                var inicio = caixa.SelectionStart;
                caixa.SelectedText = texto;
                // After SelectedText is replaced, the new text is selected again from its original
                // start.
                caixa.SelectionStart = Math.Max(0, inicio);
                caixa.SelectionLength = texto.Length;
                break;
            case RichTextBox editor:
                // The markup goes back into the editor as formatting, not as literal tags.
                var documento = LaudoTextoRico.ParaFlowDocument(texto);
                CopiarConteudo(new TextRange(documento.ContentStart, documento.ContentEnd), editor.Selection);
                // The replaced text is reselected so that several formats can be applied in a row.
                editor.Selection.Select(editor.Selection.Start, editor.Selection.End);
                break;
        }
    }

    /// <summary>
    /// Seleciona a linha do cursor em uma caixa simples e devolve o seu texto.
    /// </summary>
    private static string LinhaDoCursor(TextBox caixa)
    {
        var texto = caixa.Text ?? string.Empty;
        if (texto.Length == 0)
            return string.Empty;

        var posicao = Math.Clamp(caixa.SelectionStart, 0, texto.Length);
        // The search starts one character before the caret so a caret just after a '\n' stays on
        // its own line. For "ab\ncd" with the caret at 4, the search finds '\n' at 2, so the line
        // starts at 3.
        var inicio = posicao == 0 ? 0 : texto.LastIndexOf('\n', posicao - 1) + 1;
        // The search starts at the caret itself. For "ab\ncd" with the caret at 1, it finds '\n'
        // at 2, so the line is "ab".
        var fim = texto.IndexOf('\n', posicao);
        if (fim < 0)
            fim = texto.Length;

        var linha = texto[inicio..fim];
        caixa.SelectionStart = inicio;
        caixa.SelectionLength = linha.Length;
        return linha;
    }

    private static string AplicarLista(string trecho)
    {
        // CRLF and lone CR are both normalized to '\n', and the result is joined with '\n' only.
        var linhas = trecho.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var indice = 0; indice < linhas.Length; indice++)
        {
            var semEspaco = linhas[indice].TrimStart();
            // Lines that already start with "- " or "* " are not marked twice; only their leading
            // spaces are removed.
            if (!semEspaco.StartsWith("- ", StringComparison.Ordinal)
                && !semEspaco.StartsWith("* ", StringComparison.Ordinal))
                linhas[indice] = "- " + semEspaco;
        }

        return string.Join('\n', linhas);
    }

    private static string AplicarListaNumerada(string trecho)
    {
        var linhas = trecho.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var proximo = 1;
        for (var indice = 0; indice < linhas.Length; indice++)
        {
            var semEspaco = linhas[indice].TrimStart();

            // Refaz a enumeração em vez de empilhar "1. 1. texto".
            var pontoEspaco = semEspaco.IndexOf(". ", StringComparison.Ordinal);
            // An existing number of at most three characters before ". " is dropped before
            // renumbering. For example, "12. nódulo" becomes "nódulo" and then gets the line's new
            // number.
            if (pontoEspaco > 0 && pontoEspaco <= 3
                && int.TryParse(semEspaco[..pontoEspaco], out _))
                semEspaco = semEspaco[(pontoEspaco + 2)..];

            linhas[indice] = $"{proximo}. {semEspaco}";
            proximo++;
        }

        return string.Join('\n', linhas);
    }

    private TextBoxBase? CampoComFoco()
    {
        if (Keyboard.FocusedElement is DependencyObject focado
            && focado is TextBoxBase campo
            && SecaoDoCampo(campo) != null)
            return campo;

        // O clique na barra de formatação já tira o foco do campo; usa o ativo do quadro.
        var secaoAtiva = ViewModel?.SecaoAtiva;
        // Clicking a toolbar button moves keyboard focus away from the field, so the field is
        // found through the section the view model marks as active.
        foreach (var candidato in EncontrarTextosDoLaudo(this))
        {
            if (secaoAtiva != null
                && string.Equals(SecaoDoCampo(candidato), secaoAtiva, StringComparison.OrdinalIgnoreCase))
                return candidato;
        }

        // With no active section, formatting goes to the first section field in the visual tree.
        return EncontrarTextosDoLaudo(this).FirstOrDefault();
    }

    #endregion

    #region Zoom

    /// <summary>
    /// Os campos do laudo aumentam e diminuem juntos (11–24).
    /// </summary>
    private void AjustarZoom(double passo)
    {
        var campos = EncontrarTextosDoLaudo(this).ToList();
        if (campos.Count == 0)
            return;

        // The first field's size is the reference for every field. At 24, A+ gives 25, which
        // clamps back to 24, and all fields are set to that value.
        var tamanho = Math.Clamp(campos[0].FontSize + passo, 11, 24);
        foreach (var campo in campos)
            campo.FontSize = tamanho;
    }

    /// <summary>
    /// Campos do laudo com seção reconhecida, percorrendo toda a árvore visual.
    /// </summary>
    private static IEnumerable<TextBoxBase> EncontrarTextosDoLaudo(DependencyObject raiz)
    {
        // The walk descends into every child and also yields nested fields. It goes over the
        // visual tree, so it finds only controls that have already been built.
        var total = System.Windows.Media.VisualTreeHelper.GetChildrenCount(raiz);
        for (var indice = 0; indice < total; indice++)
        {
            var filho = System.Windows.Media.VisualTreeHelper.GetChild(raiz, indice);

            // Seções do laudo só são reconhecíveis por binding ou por seção declarada.
            if (filho is TextBoxBase campo && SecaoDoCampo(campo) != null)
                yield return campo;

            foreach (var interno in EncontrarTextosDoLaudo(filho))
                yield return interno;
        }
    }

    #endregion

    #region Formatação do texto

    /// <summary>
    /// Carrega em cada RichTextBox o texto da sua seção no modelo, com a marcação
    /// simples aplicada.
    /// </summary>
    private void CarregarEditores()
    {
        // The flag stays on for every editor being loaded, so the TextChanged events raised by the
        // load do not write back into the model.
        _carregandoEditores = true;
        try
        {
            foreach (var campo in EncontrarTextosDoLaudo(this))
            {
                if (campo is not RichTextBox editor)
                    continue;

                if (SecaoDoCampo(editor) is { } secao)
                    editor.Document = LaudoTextoRico.ParaFlowDocument(ViewModel?.TextoDaSecao(secao));
            }
        }
        finally
        {
            _carregandoEditores = false;
        }
    }

    private void OnEditorLaudoMudou(object sender, TextChangedEventArgs eventArgs)
        => GravarEditor(sender);

    private void OnEditorLaudoPerdeuFoco(object sender, KeyboardFocusChangedEventArgs eventArgs)
        => GravarEditor(sender);

    /// <summary>
    /// Serializa o conteúdo do editor com marcações leves e grava na propriedade
    /// correspondente do laudo.
    /// </summary>
    private void GravarEditor(object sender)
    {
        // Saving runs on every TextChanged and again when focus is lost.
        if (_carregandoEditores || sender is not RichTextBox editor || ViewModel is null)
            return;

        if (SecaoDoCampo(editor) is not { } secao)
            return;

        var texto = LaudoTextoRico.DeFlowDocument(editor.Document);

        // Procura a propriedade do modelo que corresponde à seção.
        var propriedade = SecoesPorBinding.FirstOrDefault(
            par => string.Equals(par.Value, secao, StringComparison.OrdinalIgnoreCase)).Key;
        if (string.IsNullOrWhiteSpace(propriedade))
            return;

        // The dictionary keys must match public property names on the view model; otherwise the
        // lookup returns null and the edit is not saved.
        var membro = ViewModel.GetType().GetProperty(propriedade);
        if (membro is { CanWrite: true })
            membro.SetValue(ViewModel, texto);
    }

    #endregion
}
