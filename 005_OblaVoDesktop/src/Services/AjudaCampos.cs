/*
 * Attaches hover help to the interactive controls of a WPF window. Aplicar walks the visual tree
 * depth-first from a root, and one shared counter stops the walk after 600 elements. Each control
 * that EhCampo accepts is looked up by its automation name, or by its element name when that is
 * blank. Procurar tries the exact-name table first and then the ordered list of name fragments,
 * and the first hit wins. A found text fills the ToolTip and the accessibility help text only
 * where they are still empty. Names listed in ComIcone also pass the text to AjudaAdorner. The
 * methods only read the three tables, and no other state is kept.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Ajuda nos campos e botões do OblaVo: ao passar o mouse, mostra o que aquele
/// item faz e para que serve. O item é descoberto nas próprias janelas e casado
/// pelo nome exato ou, se não houver, por um trecho presente no nome.
/// </summary>
internal static class AjudaCampos
{
    // Nomes exatos (sem diferenciar maiúsculas de minúsculas).
    private static readonly Dictionary<string, string> Exatos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Finalizar laudo"] = "Fecha o laudo e trava a edição; depois de finalizado ele só muda se você reabrir. É o passo anterior à assinatura e à geração do PDF.",
        ["Salvar rascunho do laudo"] = "Guarda o texto como rascunho, sem finalizar - você pode voltar e continuar depois, no mesmo computador.",
        ["Gerar PDF do laudo"] = "Monta o documento no modelo escolhido (com as imagens, legendas e dados do exame) e abre o PDF para conferir, imprimir ou enviar.",
        ["Gerar Word do laudo"] = "Gera a versão editável (.docx) do laudo, para quem precisa ajustar o texto fora do OblaVo.",
        ["Assinar o laudo digitalmente"] = "Assina o PDF com o seu certificado ICP-Brasil (A1 no arquivo protegido ou A3 no token, com o PIN na hora). Se o laudo for editado depois, a assinatura é retirada.",
        ["Enviar laudo pelo WhatsApp"] = "Abre o envio ao paciente pelo WhatsApp do próprio profissional, com a mensagem pronta e a escolha do que vai (laudo, fotos e vídeos).",
        ["Enviar o laudo por e-mail"] = "Envia o PDF pelo servidor de e-mail configurado em Configurações, com a mesma mensagem pronta do WhatsApp.",
        ["Abrir o portal da nuvem"] = "Abre o OblaVo Cloud no navegador, na ficha deste exame - útil para mostrar ao paciente ou continuar em outro computador.",
        ["Voltar ao histórico"] = "Sai do laudo e volta para a lista de exames, guardando o que já foi salvo.",
        ["Melhorar imagem automaticamente"] = "Deixa o programa ajustar brilho, contraste e cor a partir do que a placa entrega. Você pode desfazer e ajustar na mão.",
        ["Abrir ajustes nativos do driver da fonte de vídeo"] = "Abre a janela do próprio driver da placa, para controles que só o driver oferece (ganho, exposição, formato).",
        ["Abrir o PDF de exemplo"] = "Gera o PDF de verdade, com dados fictícios, no modelo escolhido, e abre no leitor do Windows - é o arquivo final para conferir de perto.",
        ["Escrever o laudo"] = "Leva direto ao laudo com as mídias que você marcou na galeria.",
        ["Usar todas no laudo"] = "Marca de uma vez todas as mídias que existem no disco para entrar no documento.",
        ["Limpar marcacoes"] = "Tira a marcação de laudo de todas as mídias, sem apagar nenhuma.",
        ["Extrair quadro"] = "Transforma um instante do vídeo em imagem e guarda junto das mídias do exame.",
        ["Trocar lados"] = "Inverte as duas mídias da comparação lado a lado.",
        ["Comparar duas imagens"] = "Abre a comparação com as duas primeiras mídias e campos rotulados Mídia 1 e Mídia 2.",
        ["Iniciar exame"] = "Cria o procedimento a partir do agendamento, com os dados do paciente já preenchidos.",
        ["Enviar logs para a OblaVo"] = "Manda para o suporte os últimos 30 dias de log (sem dado de paciente) e devolve um protocolo.",
    };

    // Trechos presentes no nome do item (sem diferenciar maiúsculas de minúsculas),
    // conferidos na ordem da lista; vale o primeiro que casar.
    private static readonly (string Trecho, string Texto)[] Regras =
    {
        ("Gravar", "Começa a gravar o exame. A gravação roda em um processo separado, então continua mesmo se você minimizar o OblaVo; usa os dados do procedimento que já está aberto, sem perguntar nada."),
        ("Comparar", "Coloca duas mídias lado a lado, com nome e legenda, para comparar antes/depois."),
        ("Parar", "Encerra a gravação, finaliza o arquivo em segurança (sem perder o que já foi gravado) e devolve o vídeo para a galeria do exame."),
        ("gravacao", "Começa ou encerra a gravação do exame. O arquivo é finalizado em segurança antes de aparecer na galeria."),
        ("Foto", "Captura um quadro da imagem atual e guarda como foto do exame, junto com as demais mídias."),
        ("Galeria", "Reúne as mídias do exame (fotos e vídeos) com miniatura, legenda e ordem. A ordem da galeria é a ordem das figuras no laudo."),
        ("Usar no laudo", "Marca esta mídia para entrar no documento. As fotos marcadas viram Fig. 1, Fig. 2... na ordem escolhida."),
        ("Fonte de", "Escolhe de onde vem a imagem: a sua placa USB/UVC, uma webcam ou a Câmera de teste (que funciona sem hardware, para treinar)."),
        ("Camera de teste", "Fonte de imagem sintética: permite testar captura, editor, laudo e exportação sem placa nenhuma conectada."),
        ("Qualidade", "Escolhe o perfil de gravação (taxa de bits e resolução). O perfil Baixo economiza espaço; o Alto melhora a imagem e ocupa mais."),
        ("Zoom", "Aproxima a imagem na prévia. Isso não altera o arquivo original, é só para enxergar melhor o detalhe."),
        ("Corte", "Divide o vídeo na posição do cursor, criando dois trechos independentes."),
        ("Dividir", "Divide o vídeo no ponto escolhido da linha do tempo, criando dois trechos independentes."),
        ("Excluir trecho", "Remove o trecho selecionado da linha do tempo. A prévia e a exportação acompanham."),
        ("Desfazer", "Volta a última alteração do editor (atalho Ctrl+Z)."),
        ("Transicao", "Efeito aplicado na passagem entre dois trechos: corte seco, fade, dissolve, flash ou deslize, com a duração que você escolher."),
        ("Texto", "Adiciona um texto sobre o vídeo, com cor, tamanho, posição e tempo; ele entra em uma linha própria da linha do tempo."),
        ("Caneta", "Desenha sobre a imagem acompanhando o movimento (sinalização). A espessura e a duração do traço são ajustáveis."),
        ("Logo", "Aplica a marca da clínica sobre o vídeo, no canto e no tempo que você escolher."),
        ("Musica", "Adiciona uma trilha da biblioteca licenciada, com volume e créditos."),
        ("Narracao", "Grava a sua voz pelo microfone e encaixa no vídeo, com volume ajustável."),
        ("Legenda", "Cria a legenda a partir da narração, com correção dos termos médicos pelo dicionário clínico."),
        ("Exportar", "Gera o arquivo final (MP4) na resolução escolhida, mostrando antes uma estimativa de tamanho."),
        ("Extrair quadro", "Transforma um instante do vídeo em imagem e guarda junto das mídias do exame."),
        ("Legenda da", "Escreve a legenda que aparece embaixo da figura no laudo."),
        ("Assinar", "Assina o documento com o seu certificado digital ICP-Brasil (a assinatura vale no PDF)."),
        ("PDF", "Gera o documento final do exame em PDF."),
        ("Word", "Gera o documento final do exame em Word (.docx), para edição."),
        ("WhatsApp", "Envia ao paciente pelo WhatsApp do próprio profissional. Não existe chat nem histórico: só o envio que você confirmar."),
        ("E-mail", "Envia pelos servidores de e-mail configurados em Configurações, com o PDF anexado."),
        ("Nuvem", "Guarda no OblaVo Cloud. O envio é conferido por integridade antes de remover o arquivo local."),
        ("Lixeira", "Guarda os exames excluídos pelo prazo configurado (padrão 30 dias), com restauração."),
        ("Restaurar", "Devolve o item selecionado na lixeira para o acervo."),
        ("Historico", "Lista os exames do computador, com busca por paciente, data, exame ou profissional."),
        ("Agenda", "Mostra os agendamentos da clínica e os lembretes ao paciente."),
        ("Lembrete", "Aviso automático ao paciente sobre o exame marcado (WhatsApp ou e-mail)."),
        ("Modelo", "Modelos de texto do laudo por especialidade. O que a clínica edita não é alterado pelas atualizações."),
        ("Frase", "Biblioteca de frases prontas; entram no campo que estiver com o foco."),
        ("Ditado", "Grava a sua fala e transforma em texto no campo escolhido, com o dicionário de termos médicos."),
        ("Sugestao", "Mostra sugestões da biblioteca enquanto você escreve; aceite com Tab."),
        ("Equipamento", "Cadastro de equipamentos com registro ANVISA, prazo de limpeza e histórico de desinfecção."),
        ("Limpeza", "Registra limpeza/desinfecção do equipamento, com produto, lote e responsável."),
        ("Certificado", "Certificado digital ICP-Brasil usado para assinar o laudo (A1 em arquivo protegido ou A3 no token)."),
        ("Senha", "Senha do certificado ou do acesso - nunca é guardada em texto legível fora das configurações do computador."),
        ("Atualizar", "Busca e instala a versão mais nova do OblaVo (a atualização preserva os seus dados)."),
        ("Licenca", "Situação do seu plano ou teste, com validade e limites."),
        ("Espaco", "Espaço usado e disponível. Espaço local e nuvem são independentes."),
        ("Microfone", "Escolhe o microfone usado no ditado e na narração."),
        ("Enviar logs", "Manda para o suporte os últimos 30 dias de log do programa (sem nenhum dado de paciente) e devolve um protocolo."),
        ("Imprimir", "Imprime a imagem ou o documento na impressora escolhida no Windows."),
        ("Salvar", "Grava a alteração feita nesta tela."),
        ("Cancelar", "Abandona a alteração em andamento e fecha a janela."),
        ("Identifica", "Mostra o paciente e o procedimento em atendimento na ficha do procedimento, na coluna da direita. A gravacao usa esses dados, sem perguntar nada antes de comecar."),
        ("Convenio", "Plano ou convenio do paciente; entra no laudo, na agenda e nos relatorios."),
        ("Sala", "Sala ou local do exame; aparece na agenda e no laudo."),
        ("Achados", "Campo do laudo com o que foi encontrado no exame. As sugestoes da biblioteca entram com Tab."),
        ("Conclusao", "Fechamento do laudo: o diagnostico ou a conclusao do profissional."),
        ("Indicacao", "Motivo do exame (indicacao clinica)."),
        ("Tecnica", "Descricao tecnica do exame realizado."),
        ("Recomendac", "Orientacoes e recomendacoes ao paciente ou ao medico solicitante."),
        ("Rastreio", "Acompanha o material enviado (biopsia, histopatologico) do pedido ate o resultado."),
        ("Prescric", "Prescricao: medicamento, dose, quantidade e posologia; sai no PDF e no Word."),
        ("Volume", "Ajusta o volume do audio (narracao, musica ou microfone)."),
        ("Tempo morto", "Trecho parado ou em silencio detectado no video; voce aceita, recusa ou remove um a um."),
        ("Snap", "Encaixe nas bordas do clipe para cortar no ponto exato."),
        ("Marcador", "Marca um momento do exame na linha do tempo, para voltar depois."),
        ("Duracao", "Tempo do trecho ou do audio; a estimativa de tamanho usa este valor."),
        ("Resolucao", "Tamanho da imagem exportada (original, Full HD, HD ou menor), com estimativa do arquivo."),
        ("Estimativa", "Quanto o arquivo deve ficar antes de exportar, calculado pela resolucao e pela duracao."),
        ("Legenda automatica", "Gera a legenda a partir da fala, com correcao dos termos medicos pelo dicionario clinico."),
        ("Comentario com camera", "Grava um comentario com a webcam e sobrepoe no video (PiP)."),
        ("PiP", "Imagem sobreposta em uma janela menor do quadro (por exemplo, o comentario com a camera)."),
        ("Logo da clinica", "Marca da clinica sobre o video, com posicao, tempo e opacidade."),
        ("Subconta", "Conta adicional de profissional dentro da mesma clinica, com o proprio CRM e permissoes."),
        ("Equipe", "Profissionais da clinica e o que cada um pode acessar."),
        ("LGPD", "Relatorio de conformidade com a Lei Geral de Protecao de Dados, em CSV."),
        ("Exportar CSV", "Gera o arquivo CSV com os dados desta tela, para abrir no Excel."),
        ("Backup", "Copia de seguranca dos dados deste computador."),
        ("Lista de espera", "Fila de interessados; o site avisa quando libera."),
        ("Selo", "Marcador visual que mostra que o documento foi assinado e por quem."),
        ("Cadastro", "Dados de cadastro do paciente ou da clinica."),
        ("Compareceu", "Marca que o paciente veio ao exame agendado."),
        ("Faltou", "Marca a falta, mantendo o historico de comparecimento."),
        ("Sugerir melhoria", "Abre a janela para enviar uma ideia, duvida ou problema sobre a tela atual (pode gravar um audio)."),
        ("Teste gratis", "Situacao do teste gratuito: prazo, espaco no computador e espaco na nuvem."),
        ("Renov", "Renovacao da licenca ou da nuvem, com a data de validade."),
        ("Ajuda", "Explica esta funcao ou a tela. Use tambem o botao ? no rodape para a ajuda completa da tela."),
        ("Armazenamento", "Define onde ficam os exames no computador e mostra o espaco usado. Exames na nuvem e no computador sao contas separadas."),
        ("Pasta", "Pasta onde os exames (videos, fotos e laudos) ficam guardados neste computador. Prefira um disco local com espaco."),
        ("Conta da nuvem", "E-mail e codigo de ativacao que ligam este computador a sua conta OblaVo."),
        ("Codigo de ativacao", "Codigo (formato HPX-...) que libera o aplicativo na nuvem. Recebe por e-mail ao criar a conta ou ao contratar."),
        ("Plano", "Plano contratado e o que ele inclui: espaco na nuvem, atualizacoes e envio pelo WhatsApp."),
        ("Cota", "Limite de espaco do plano. O que passa disso fica na fila ate liberar espaco ou contratar mais."),
        ("Subir automaticamente", "Envia para a nuvem o que foi gravado, sem precisar clicar em cada exame."),
        ("Fonte preferida", "Qual fonte de video o programa escolhe sozinho ao abrir a captura."),
        ("Resolucao", "Tamanho da imagem da gravacao ou da exportacao (por exemplo, 1920x1080 e Full HD)."),
        ("FPS", "Quadros por segundo. Mais quadros deixam o movimento mais suave e o arquivo maior."),
        ("Perfil", "Conjunto de ajustes de gravacao (resolucao e taxa de bits). O perfil Baixo economiza espaco; o Alto melhora a imagem."),
        ("Taxa de bits", "Quanto de dados por segundo a gravacao usa. Taxa maior = imagem melhor e arquivo maior."),
        ("Encoder", "Quem faz a compressao: a GPU (mais rapido) ou a CPU (mais compativel). O programa escolhe a melhor opcao disponivel."),
        ("GPU", "Aceleracao pela placa de video. Deixa a exportacao mais rapida quando a placa oferece encoder compativel."),
        ("Proxy", "Copia leve do video para editar sem travar em arquivos longos; ao exportar, o programa usa o original."),
        ("Cache", "Guarda temporariamente quadros e miniaturas para a linha do tempo abrir mais rapido."),
        ("Miniatura", "Imagem pequena que representa a midia na galeria e na linha do tempo."),
        ("Timeline", "Linha do tempo do editor: e onde voce corta, move, sobrepoe e ajusta a duracao de cada objeto."),
        ("Trilha", "Linha do editor onde ficam os objetos (video, texto, logo, audio, narracao). Cada objeto novo entra em uma linha propria."),
        ("Clipe", "Trecho de video resultante de um corte. Pode ser movido, copiado e ter a duracao ajustada."),
        ("Faixa", "Regiao da linha do tempo reservada a um tipo de objeto (por exemplo, a faixa de musica)."),
        ("Transicao", "Efeito aplicado entre dois trechos (corte seco, fade, dissolve, flash, deslize ou zoom)."),
        ("Exportacao", "Gera o arquivo final em MP4. Voce escolhe a resolucao e ve a estimativa de tamanho antes."),
        ("Segundo plano", "Continuar usando o programa enquanto a exportacao acontece, com a fila e o andamento na tela."),
        ("Fila", "Lista de tarefas que ainda vao acontecer (envio para a nuvem, exportacao, remocao local)."),
        ("Remocao local", "Apagar o arquivo do computador depois da confirmacao de que ele esta guardado na nuvem, respeitando o prazo escolhido."),
        ("Certificado digital", "Arquivo (A1) ou token (A3) ICP-Brasil usado para assinar o laudo; a chave privada nunca sai do computador."),
        ("Assinatura", "Assinatura digital do documento (PAdES). Se o laudo for editado depois, a assinatura e retirada."),
        ("Servidor de e-mail", "Servidor usado para enviar laudos e avisos por e-mail (SMTP), com remetente e teste de envio."),
        ("Teste de envio", "Manda uma mensagem de teste para conferir se o servidor de e-mail esta configurado corretamente."),
        ("Atualizacao automatica", "O programa verifica ao abrir se existe versao nova e mostra o andamento do download."),
        ("Idioma", "Idioma da interface e dos documentos, quando disponivel."),
        ("Atalhos", "Combinacoes de teclas do editor e das telas (por exemplo, Ctrl+Z para desfazer)."),
        ("Fechar", "Fecha a janela sem gravar nada novo."),
    };

    // Ações que, além do ToolTip, ganham o ícone de ajuda.
    private static readonly HashSet<string> ComIcone = new(StringComparer.OrdinalIgnoreCase)
    {
        "Finalizar laudo", "Assinar o laudo digitalmente", "Gerar PDF do laudo",
        "Enviar laudo pelo WhatsApp", "Melhorar imagem automaticamente",
        "Abrir ajustes nativos do driver da fonte de vídeo", "Extrair quadro",
        "Usar todas no laudo", "Abrir o PDF de exemplo", "Escrever o laudo",
    };

    /// <summary>
    /// Aplica a ajuda a todo o conteúdo visual de uma janela: o texto explicativo
    /// (ToolTip e texto de ajuda de acessibilidade, quando ainda vazios) e, nas
    /// ações conhecidas, o ícone de ajuda com o mesmo texto.
    /// </summary>
    public static void Aplicar(DependencyObject raiz)
    {
        // A null root does nothing, so callers can pass a window or control without checking it
        // first.
        if (raiz == null) return;
        // The counter lives here and is passed by reference through every recursive call. So the
        // 600-element limit covers the whole walk from this root, not each branch separately.
        int visitados = 0; // trava de segurança: janela gigante não trava o app
        // Only elements already in the visual tree are reached. Controls whose templates have not
        // been applied yet report no visual children, so calling this before the window's content
        // is built finds fewer controls.
        AplicarRecursivo(raiz, ref visitados);
    }

    /// <summary>
    /// This is a pre-order depth-first visit: the element itself is handled before its children,
    /// and the children are visited by index. Every element counts toward the limit, including
    /// panels and borders that get no help.
    /// </summary>
    private static void AplicarRecursivo(DependencyObject elemento, ref int visitados)
    {
        // Once 600 elements have been counted, every later call returns at once. The rest of the
        // tree is then left without help, including siblings still pending higher up. For example,
        // a root whose tree holds 700 elements gets only the first 600 in visit order processed.
        if (visitados >= 600) return;
        // The count rises before the element is inspected. So the element that brings the count to
        // 600 is still processed, and the next call is the first one to stop.
        visitados++;

        // Elements that are not controls skip the lookup but still have their children walked
        // below. This is how a button inside a grid inside a border is still reached.
        if (elemento is FrameworkElement fe && EhCampo(fe))
        {
            // The automation name is tried first because it can hold a readable phrase with
            // spaces, which is the form the exact-name keys use.
            var nome = AutomationProperties.GetName(fe);
            // This falls back to the element name. For example, a button named BtnSalvar has no
            // exact key, and the first fragment found in it is "Salvar", so it gets that rule's
            // text.
            if (string.IsNullOrWhiteSpace(nome)) nome = fe.Name;
            // Procurar returns the exact entry when there is one. Otherwise it returns the first
            // fragment rule found in the name, or null.
            var texto = Procurar(nome);
            // When no text is found, the element is left unchanged. A blank name also ends here,
            // because Procurar returns null for it.
            if (!string.IsNullOrWhiteSpace(texto))
            {
                // An existing ToolTip is kept, whether it was set in markup or by an earlier run.
                // So calling Aplicar again on the same window does not replace it.
                if (fe.ToolTip == null) fe.ToolTip = texto;
                // The accessibility help text follows the same rule: it is written only when
                // blank. UI Automation clients then get the explanation without overriding a help
                // text set elsewhere.
                if (string.IsNullOrWhiteSpace(AutomationProperties.GetHelpText(fe)))
                    AutomationProperties.SetHelpText(fe, texto);
                // The check uses the name as read, without trimming. Each name in ComIcone is also
                // an Exatos key, so a control that gets the icon has always received the
                // exact-name text rather than a fragment rule's text.
                if (ComIcone.Contains(nome)) AjudaAdorner.Aplicar(fe, texto);
            }
        }

        // The count stays zero if it cannot be read. In that case the catch below returns before
        // the loop anyway.
        int filhos = 0;
        // GetChildrenCount throws for objects that are not Visual or Visual3D. The catch then
        // returns, so the walk moves on to the next sibling instead of aborting the whole call.
        try { filhos = VisualTreeHelper.GetChildrenCount(elemento); }
        catch (Exception) { return; } // elemento sem árvore visual: segue sem os filhos
        // Children are fetched one at a time by index. If the shared counter reaches its limit
        // partway through, each remaining call in this loop returns immediately.
        for (int i = 0; i < filhos; i++)
            AplicarRecursivo(VisualTreeHelper.GetChild(elemento, i), ref visitados);
    }

    // Controles interativos que recebem a ajuda.
    private static bool EhCampo(FrameworkElement elemento)
        => elemento is ButtonBase or ComboBox or TextBox or PasswordBox or Slider
            or ListBox or DataGrid or TabItem or MenuItem or DatePicker or TreeView;

    /// <summary>
    /// The lookup has two stages: the exact key first, then the fragments in list order. Because
    /// the first matching fragment wins, list order decides overlaps. For example, "Parar gravacao"
    /// contains neither "Gravar" nor "Comparar", so it stops at "Parar", even though "gravacao"
    /// further down would also match.
    /// </summary>
    private static string Procurar(string nome)
    {
        // Null, empty or whitespace names get no help, so the fragment scan never runs on an empty
        // key.
        if (string.IsNullOrWhiteSpace(nome)) return null;
        // Trimming lets " Finalizar laudo " still hit its exact key. Case is ignored by the
        // dictionary's comparer, so "finalizar LAUDO" matches too.
        var chave = nome.Trim();
        // An exact hit ends the search, so no fragment rule can override a specific entry.
        // "Extrair quadro", for instance, is an exact key and returns here before the list is
        // scanned.
        if (Exatos.TryGetValue(chave, out var exato)) return exato;
        // Sem nome exato, vale o primeiro trecho de Regras presente no nome.
        foreach (var (trecho, texto) in Regras)
            if (chave.IndexOf(trecho, StringComparison.OrdinalIgnoreCase) >= 0) return texto;
        // Null tells the caller that nothing matched. Matching is ordinal, so accented and
        // unaccented spellings count as different text: a name containing "Gravação" does not
        // contain the fragment "gravacao".
        return null;
    }
}
