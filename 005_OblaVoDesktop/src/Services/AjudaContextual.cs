/*
 * Chooses the help text for the open screen from its window title. ParaTela trims the title,
 * removes its accents and tries an exact key in PorTela. Failing that, it accepts the first key
 * that is a prefix of the title, or that the title is a prefix of. With no title or no match, it
 * returns the product-wide text from Geral. Nothing changes after the table is built, so calls can
 * repeat in any order.
 */
using System;
using System.Collections.Generic;
using OblaVo.Capture.Contracts;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Ajuda da tela aberta, com texto específico quando a janela é reconhecida
/// pelo título e genérico de produto nas demais.
/// </summary>
internal static class AjudaContextual
{
    /// <summary>
    /// Screen help keyed by window title, compared ignoring case and accents (ParaTela strips the
    /// title's accents, so "Configurações" finds "Configuracoes").
    /// </summary>
    private static readonly Dictionary<string, string> PorTela = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Inicio"] = "O painel mostra os numeros da clinica: pacientes, exames, exames de hoje, laudos finalizados e assinados, itens na lixeira e equipamentos com limpeza pendente. Use o menu da esquerda para abrir cada tela. Tres atalhos ajudam sempre: o botao Sugerir melhoria (canto inferior direito) manda uma ideia ou problema para a OblaVo; o botao ? explica a tela; e passar o mouse sobre qualquer botao mostra o que ele faz.",

        ["Novo procedimento"] = "Aqui comeca um exame. Preencha o paciente (ou escolha um ja cadastrado), o exame, o convenio, o local e o profissional; salve e o OblaVo abre a captura com tudo preenchido. Se o exame veio da agenda, use Iniciar exame na tela Agenda: os dados entram sozinhos.",

        ["Captura"] = "Tela de gravar. Passo a passo: 1) escolha a Fonte de video (sua placa USB/UVC, uma webcam ou a Camera de teste, que funciona sem placa); 2) confira na ficha do procedimento (coluna da direita) quem e o paciente em atendimento; 3) clique em Gravar (a gravacao roda em um processo separado, entao continua mesmo minimizando a janela); 4) ao terminar, clique em Parar - o arquivo e finalizado em seguranca e entra na galeria. Lado a lado ficam a foto, a galeria (miniatura, legenda, ordem e a marcacao Usar no laudo) e os ajustes de imagem da placa.",

        ["Historico"] = "Lista os exames do computador. Busque por paciente, data, exame ou profissional e abra: laudo, midias, editor, envio ao paciente e lixeira. Nada e enviado nem apagado sem a sua confirmacao; o que sai do computador para a nuvem e conferido por integridade antes.",

        ["Agenda"] = "Mostra os agendamentos (hoje, amanha e os proximos sete dias) com hora, paciente, exame, convenio, sala e contato. Iniciar exame cria o procedimento com os dados do paciente; os lembretes ao paciente saem por WhatsApp ou e-mail conforme a sua escolha e ficam contados na tela.",

        ["Laudo"] = "A biblioteca de modelos abre aqui: buscar, filtrar por especialidade, favoritar, criar, editar, duplicar, desativar e exportar/importar a biblioteca em arquivo. O que a clinica edita nao e alterado pelas atualizacoes. Dentro do exame, a aba Laudo e onde o documento e escrito: salve como rascunho, finalize, assine (ICP-Brasil) e gere PDF ou Word; as imagens entram com legenda e ordem (Fig. 1, Fig. 2...).",

        ["Editor"] = "Como usar a linha do tempo: 1) escolha o trecho clicando nele; 2) use Dividir (ou a tecla do atalho) para cortar no ponto do cursor, Excluir trecho para tirar o que nao serve e Desfazer (Ctrl+Z) para voltar atras; 3) arraste os objetos entre as trilhas. Cada objeto novo (texto, sinalizacao, logo, comentario com camera, voz, musica) nasce em uma linha propria. Transicoes ficam na passagem entre trechos (corte seco, fade, dissolve, flash, deslize, zoom). A caneta desenha acompanhando o movimento; a marcacao de texto tem cor, tamanho, posicao e tempo. O audio tem volume por trilha; a narracao pode ser gravada na hora e a legenda automatica sai da fala, com correcao dos termos medicos. Na exportacao voce escolhe a resolucao (original, Full HD, HD ou menor para WhatsApp) e ve a estimativa de tamanho antes de gerar o MP4 - o original do exame nunca e alterado.",

        ["Transmissao"] = "Transmite ao vivo a fonte escolhida e cria a camera virtual OblaVo, que aparece no Google Meet, Zoom, Teams e outros programas como uma camera normal do Windows. Para testar sem plateia, use a Camera de teste.",

        ["WhatsApp"] = "Conecta o WhatsApp do proprio profissional (leitura do QR Code, uma vez) para enviar laudo, fotos e videos ao paciente. Nao existe chat, historico nem caixa de entrada: so o envio que voce confirmar, com mensagem pronta, escolha do que vai e registro de cada envio.",

        ["Configuracoes"] = "Reune tudo que o programa precisa saber para trabalhar do seu jeito. Aba por aba: Armazenamento local e nuvem - pastas dos exames, uso de espaco local, conta da nuvem (e-mail e codigo de ativacao), situacao do teste/plano, espaco da nuvem e o que subir automaticamente; Camera e captura - fonte preferida, resolucao, FPS e perfil de qualidade (o perfil Baixo economiza espaco); Procedimentos - dados que se repetem (local, convenio, profissionais e registros); Modelos de documentos - modelo visual do laudo, imagens por folha, modelo por especialidade, previa do PDF, microfone do ditado e duracao da gravacao de voz; Certificado digital - certificado ICP-Brasil para assinar o laudo (A1 ou A3); Equipamentos - cadastro, ANVISA e limpeza; E-mail - servidor de envio, remetente e teste de envio. O botao Atualizar (topo) busca a versao nova; a atualizacao preserva os seus dados.",

        ["Relatorios"] = "Numeros do acervo local: periodo (hoje, este mes, este ano), exames, pacientes, laudos finalizados e assinados, rascunhos, imagens, videos, tempo medio entre o exame e o laudo, rankings por tipo de exame, profissional, convenio, sexo e faixa de idade, com exportacao em CSV.",

        ["Auditoria"] = "Trilha de auditoria: laudo salvo, finalizado e assinado, receita alterada, limpeza registrada, lixeira, documento gerado, e-mail e WhatsApp abertos. Ha filtro por categoria e um relatorio de conformidade (LGPD) em CSV.",

        ["Lixeira"] = "Guarda os exames excluidos pelo prazo configurado (padrao 30 dias), com restaurar e apagar de vez. Os arquivos de video e imagem permanecem; exame com arquivo ainda na fila de envio nao e apagado, e o motivo aparece na tela.",

        ["Modelos de documentos"] = "Escolha o modelo visual do laudo, as imagens por folha (1, 2, 4, 6 ou 8), o modelo por especialidade (15 areas, com rotulos e escalas de referencia) e confira a previa do PDF. O botao Abrir o PDF de exemplo gera o documento de verdade com dados ficticios, para voce ver exatamente como sai.",

        ["Equipamentos"] = "Cadastro dos equipamentos (marca, modelo, serie, registro ANVISA e prazo de limpeza) com registro de limpeza/desinfeccao (tipo, produto, lote, responsavel), historico e aviso de vencimento. O equipamento usado entra no laudo.",

        ["Certificado"] = "Certificado digital ICP-Brasil usado para assinar o laudo: A1 (arquivo .pfx com senha protegida pelo Windows) ou A3 (token/smart card, com o PIN digitado na hora). A chave privada nunca sai do seu computador.",

        ["Lixeira do editor"] = "No editor, excluir um trecho nao apaga o video original: a alteracao e do projeto e o Desfazer volta o passo.",
    };

    /// <summary>
    /// For example, "Agenda da semana" has no exact key but starts with "Agenda", so it gets the
    /// Agenda text. "Config" is itself the start of "Configuracoes" and gets that text. When
    /// several keys fit, the first one in the dictionary's enumeration wins. This happens with
    /// "Lixeira do editor 2", which starts with both "Lixeira" and "Lixeira do editor", and with a
    /// one-letter title like "L", which begins both "Laudo" and "Lixeira".
    /// </summary>
    public static string ParaTela(string titulo)
    {
        // Null, empty or blank titles skip the lookup and get the general text. Every path here
        // returns a non-null string, because all PorTela values and Geral are fixed texts.
        if (string.IsNullOrWhiteSpace(titulo)) return Geral();
        // The title is trimmed first so stray spaces do not defeat either the exact or the prefix
        // match. Removing accents is needed because the dictionary's comparer ignores case only,
        // and the keys are stored without accents.
        var chave = RecordingQualityPolicy.RemoveDiacritics(titulo.Trim());
        // The exact lookup comes first, so a title such as "Lixeira do editor" gets its own text
        // rather than whichever prefix match the loop would reach first.
        if (PorTela.TryGetValue(chave, out var texto)) return texto;
        // Tolera título com sufixo ou abreviado: casa pelo início em qualquer sentido.
        foreach (var par in PorTela)
            if (chave.StartsWith(par.Key, StringComparison.OrdinalIgnoreCase)
                || par.Key.StartsWith(chave, StringComparison.OrdinalIgnoreCase))
                return par.Value;
        // This is reached only when no key matches in either direction after the loop has seen
        // every key. Unknown screens therefore get the general help instead of nothing.
        return Geral();
    }

    /// <summary>
    /// Returns fixed product-wide text that depends on no title. ParaTela uses it as its fallback,
    /// and since it is public it can also be called directly when no screen is known.
    /// </summary>
    public static string Geral() => "O OblaVo grava, edita, escreve o laudo, assina e entrega o exame ao paciente - e guarda tudo na nuvem quando voce manda. O menu da esquerda abre cada tela; passar o mouse sobre um botao mostra o que ele faz; o botao ? explica a tela inteira; e o botao Sugerir melhoria (canto inferior direito) manda a sua ideia, duvida ou problema para a OblaVo - pode gravar um audio, se preferir falar. Se estiver sem internet, a sugestao fica guardada no computador e e enviada sozinha quando a conexao voltar.";
}
