namespace OblaVo.Desktop.Models;

/// <summary>
/// Modelo de um laudo/documento médico por especialidade/exame.
/// Cada modelo define a ordem e os rótulos das seções, as frases padrão clicáveis,
/// o número de imagens por página (grade) e o estilo visual do relatório.
/// </summary>
public sealed record LaudoEspecialidade(
    string Id,
    string Nome,
    string Resumo,
    string EstiloId,
    int ImagensPorFolha,
    string PrefixoDeFigura,
    IReadOnlyDictionary<string, string> Rotulos,
    IReadOnlyDictionary<string, string> Frases);

/// <summary>Catálogo de modelos de laudo por especialidade.</summary>
public static class LaudoEspecialidades
{
    /// <summary>Obtém um modelo pelo identificador (ou null).</summary>
    public static LaudoEspecialidade Obter(string id)
    {
        // A null id becomes empty and surrounding whitespace is removed, so " EDA " is trimmed to
        // "EDA" and then matches the catalog id "eda" in the comparison below.
        var alvo = (id ?? string.Empty).Trim();
        // Empty or whitespace-only ids return null without scanning the list. The null-forgiving
        // operator keeps the compiler from flagging that the declared non-nullable return type can
        // carry null, so callers get no warning and have to check the result themselves.
        if (alvo.Length == 0) return null!;
        foreach (var item in Todos)
        {
            // The comparison is ordinal and ignores case only. Accents and other characters are
            // not folded, so an id has to match letter for letter apart from case.
            if (string.Equals(item.Id, alvo, StringComparison.OrdinalIgnoreCase)) return item;
        }
        // An id that matches no entry also yields null, the same as an empty id.
        return null!;
    }

    /// <summary>Rótulo de uma seção para o modelo, com fallback para o rótulo padrão.</summary>
    public static string RotuloDaSecao(LaudoEspecialidade especialidade, string campo, string rotuloPadrao)
    {
        // A null template, for example an unknown id passed through Obter, returns the caller's
        // default label unchanged.
        if (especialidade is null) return rotuloPadrao;
        // The field name is trimmed and lowercased with invariant culture, and a null field
        // becomes empty, which matches no key. For templates from Criar the dictionary already
        // ignores case, so the lowercasing does not change the result. For a template built
        // directly through the record constructor with a case-sensitive dictionary, only lowercase
        // keys would match.
        var chave = (campo ?? string.Empty).Trim().ToLowerInvariant();
        // The default label is used when the key is missing or when its stored label is null,
        // empty or whitespace. For example, field " Achados " on the colonoscopia template trims
        // and lowercases to "achados" and gives "ACHADOS POR SEGMENTO", while an unknown field
        // such as "anexos" returns rotuloPadrao. The observacoes field always returns
        // "OBSERVACOES" for templates from Criar.
        return especialidade.Rotulos.TryGetValue(chave, out var rotulo) && !string.IsNullOrWhiteSpace(rotulo)
            ? rotulo
            : rotuloPadrao;
    }

    /// <summary>Frase padrão de uma seção para o modelo (separada por '|').</summary>
    public static string FraseDaSecao(LaudoEspecialidade especialidade, string campo)
    {
        // A null template yields an empty string, not null. Every path through this method returns
        // a non-null string.
        if (especialidade is null) return string.Empty;
        // Keys are normalized the same way as in RotuloDaSecao, so " Conclusao " finds the
        // conclusao phrase.
        var chave = (campo ?? string.Empty).Trim().ToLowerInvariant();
        // Each '|' in the stored phrase is replaced by the platform newline, so one stored string
        // becomes one line per segment, organ or lesion. For example, the cistoscopia achados
        // phrase contains three '|' and comes back as four lines starting with URETRA, BEXIGA,
        // OSTIOS URETERAIS and PROSTATA. A missing key returns empty, and so does a null stored
        // phrase. The observacoes key is one example, because Criar gives it a label but no
        // phrase.
        return especialidade.Frases.TryGetValue(chave, out var frase)
            ? (frase ?? string.Empty).Replace("|", Environment.NewLine)
            : string.Empty;
    }

    /// <summary>
    /// Builds one template from positional label and phrase arguments and maps them onto the fixed
    /// keys indicacao, tecnica, achados, conclusao and recomendacoes. The catalog passes every
    /// argument by name, so a slot's meaning comes from its key, not from its label text. For
    /// instance, laparoscopia puts its step-by-step operative technique under the conclusao key,
    /// and odontologia puts its treatment plan there. Code that reads a section by key therefore
    /// gets whatever that template chose to place in that slot.
    /// </summary>
    private static LaudoEspecialidade Criar(
        string id, string nome, string resumo, string estiloId, int imagensPorFolha, string prefixo,
        string rotuloIndicacao, string rotuloTecnica, string rotuloAchados, string rotuloConclusao, string rotuloRecomendacoes,
        string fraseIndicacao, string fraseTecnica, string fraseAchados, string fraseConclusao, string fraseRecomendacoes)
    {
        // The labels dictionary uses a case-insensitive comparer, so "ACHADOS" and "achados" hit
        // the same entry. The observacoes label is identical for every template and cannot be set
        // through Criar. A null label argument would be stored as null and later fall back to the
        // default in RotuloDaSecao.
        var rotulos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["indicacao"] = rotuloIndicacao,
            ["tecnica"] = rotuloTecnica,
            ["achados"] = rotuloAchados,
            ["conclusao"] = rotuloConclusao,
            ["recomendacoes"] = rotuloRecomendacoes,
            ["observacoes"] = "OBSERVACOES",
        };
        // Phrases get only the five configurable keys and no observacoes entry, so FraseDaSecao
        // returns an empty string for that section on every template built here. Text such as
        // "___" inside a phrase is plain content that the lookups return unchanged. Only '|' is
        // given a meaning, by FraseDaSecao.
        var frases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["indicacao"] = fraseIndicacao,
            ["tecnica"] = fraseTecnica,
            ["achados"] = fraseAchados,
            ["conclusao"] = fraseConclusao,
            ["recomendacoes"] = fraseRecomendacoes,
        };

        return new LaudoEspecialidade(id, nome, resumo, estiloId, imagensPorFolha, prefixo, rotulos, frases);
    }

    /// <summary>Modelos disponíveis, em ordem de exibição.</summary>
    public static IReadOnlyList<LaudoEspecialidade> Todos { get; } =
    [
        Criar(
            id: "colonoscopia",
            nome: "Colonoscopia (endoscopia digestiva baixa)",
            resumo: "Relatorio por segmento com escalas Boston, Paris e Forrest e grade de imagens.",
            estiloId: "clinico",
            imagensPorFolha: 4,
            prefixo: "Figura",
            rotuloIndicacao: "INDICACAO CLINICA",
            rotuloTecnica: "PREPARO E TECNICA",
            rotuloAchados: "ACHADOS POR SEGMENTO",
            rotuloConclusao: "CONCLUSAO",
            rotuloRecomendacoes: "RECOMENDACOES",
            fraseIndicacao: "Rastreio de neoplasia colorretal / investigacao de sangramento digestivo baixo / controle de doenca inflamatoria.",
            fraseTecnica: "Preparo intestinal com escore de Boston: colon direito ___ / transverso ___ / colon esquerdo ___ (total ___). Aparelho de videoendoscopia, sedacao consciente, exame completo ate o ceco com retroflexao.",
            fraseAchados: "CECO: mucosa de aspecto normal, apendice sem lesoes.|COLON ASCENDENTE E ANGULO HEPATICO: ___|COLON TRANSVERSO: ___|COLON DESCENDENTE E ANGULO ESPLENICO: ___|SIGMOIDE: ___|RETO: ___|Diverticulos sigmoidianos___ . Classificacao de Paris da lesao: ___. Sangramento (se houver): Forrest ___.",
            fraseConclusao: "Polipos ressecados no mesmo exame: ___ (local e tamanho). Diverticulose sigmoidiana. Sem sinais de sangramento ativo.",
            fraseRecomendacoes: "Retorno com resultado anatomopatologico em ___ dias. Nova colonoscopia de controle em ___ anos."),

        Criar(
            id: "eda",
            nome: "Endoscopia digestiva alta (EDA)",
            resumo: "Esofago, estomago e duodeno com classificacao de Los Angeles e Prague.",
            estiloId: "azulmedico",
            imagensPorFolha: 4,
            prefixo: "Figura",
            rotuloIndicacao: "INDICACAO CLINICA",
            rotuloTecnica: "TECNICA E SEDACAO",
            rotuloAchados: "ACHADOS POR SEGMENTO",
            rotuloConclusao: "CONCLUSAO",
            rotuloRecomendacoes: "RECOMENDACOES",
            fraseIndicacao: "Dispepsia / doenca do refluxo / anemia a esclarecer / investigacao de lesao gastrica.",
            fraseTecnica: "Videoendoscopia digestiva alta com aparelho ___, sedacao consciente, exame completo ate a segunda porcao duodenal.",
            fraseAchados: "ESOFAGO: juncao esofagogastrica a ___ cm da arcada dentaria. Esofagite erosiva Los Angeles ___. Classificacao de Prague (se Barrett): circunferencial ___ cm e extensao maxima ___ cm.|ESTOMAGO: fundo, corpo e antro com mucosa ___. Lesao em ___ (local, tamanho, classificacao de Paris ___). Teste de urease ___.|DUODENO: bulbo e segunda porcao sem lesoes.",
            fraseConclusao: "Gastrite ___. Esofagite Los Angeles ___. Sem lesoes neoplasicas macroscopicas.",
            fraseRecomendacoes: "Tratamento conforme orientacao clinica. Controle endoscopico em ___ meses. Biopsias enviadas para anatomopatologico."),

        Criar(
            id: "ultrassom",
            nome: "Ultrassonografia abdominal total",
            resumo: "Laudo por orgao, com medidas, seguindo o padrao da SBUS.",
            estiloId: "clean",
            imagensPorFolha: 4,
            prefixo: "Imagem",
            rotuloIndicacao: "INDICACAO",
            rotuloTecnica: "TECNICA",
            rotuloAchados: "ACHADOS POR ORGAO",
            rotuloConclusao: "IMPRESSAO",
            rotuloRecomendacoes: "RECOMENDACOES",
            fraseIndicacao: "Dor abdominal / controle de esteatose / avaliacao de vias biliares.",
            fraseTecnica: "Exame realizado com transdutor convexo multifrequencial, paciente em jejum de ___ horas, em decubito dorsal e obliquo.",
            fraseAchados: "FIGADO: dimensoes ___ cm, contornos regulares, ecotextura ___ , esteatose (grau ___), sem nodulos.|VESICULA BILIAR: paredes de ___ mm, sem calculos, sem espessamento.|VIAS BILIARES: coledoco de ___ mm.|PANCREAS: dimensoes e ecotextura normais.|BACO: dimensoes ___ cm, homogeneo.|RINS: direito ___ x ___ cm, esquerdo ___ x ___ cm, espessura do parenquima ___, sem calculos ou dilatasao.|AORTA E VEIA CAVA: calibres normais.|LIQUIDO LIVRE: ausente.",
            fraseConclusao: "Esteatose hepatica grau ___. Demais orgaos abdominais sem alteracoes ecograficas significativas.",
            fraseRecomendacoes: "Controle ecografico em ___ meses. Correlacionar com exames laboratoriais."),

        Criar(
            id: "ecocardiograma",
            nome: "Ecocardiograma transtoracico",
            resumo: "Tabela de medidas e conclusao em topicos, padrao ASECHO.",
            estiloId: "executivo",
            imagensPorFolha: 4,
            prefixo: "Imagem",
            rotuloIndicacao: "INDICACAO",
            rotuloTecnica: "TECNICA",
            rotuloAchados: "MEDIDAS E ACHADOS",
            rotuloConclusao: "CONCLUSAO",
            rotuloRecomendacoes: "RECOMENDACOES",
            fraseIndicacao: "Avaliacao de sopro / dispneia / funcao ventricular / seguimento.",
            fraseTecnica: "Exame transtoracico com transdutor multifrequencial, com registro de imagens bidimensionais, modo M, Doppler pulsado, continuo e colorido.",
            fraseAchados: "AORTA: raiz de ___ mm, sem dilatacao.|ATRIO ESQUERDO: diametro de ___ mm, volume indexado de ___ ml/m2.|VENTRICULO ESQUERDO: diametro diastolico de ___ mm, sistolico de ___ mm, espessura relativa de ___; fracao de ejecao de ___ % (metodo de Simpson).|PAREDES: espessura e mobilidade ___.|VALVAS: mitral ___, aortica ___, tricuspide ___, pulmonar ___.|PERICARDIO: sem derrame.|FUNCAO DIASTOLICA: padrao ___.",
            fraseConclusao: "Fracao de ejecao de ___ %, sem alteracoes segmentares. Valvopatia ___. Sem derrame pericardico.",
            fraseRecomendacoes: "Reavaliacao ecocardiografica em ___ meses. Manter acompanhamento clinico."),

        Criar(
            id: "mamografia",
            nome: "Mamografia bilateral",
            resumo: "Categorias BI-RADS como campo estruturado, com incidencias e comparação com exames anteriores.",
            estiloId: "pretobranco",
            imagensPorFolha: 8,
            prefixo: "Imagem",
            rotuloIndicacao: "INDICACAO",
            rotuloTecnica: "TECNICA",
            rotuloAchados: "ACHADOS POR MAMA",
            rotuloConclusao: "CATEGORIA BI-RADS",
            rotuloRecomendacoes: "RECOMENDACOES",
            fraseIndicacao: "Rastreamento / nódulo palpável / controle de achado anterior.",
            fraseTecnica: "Mamografia digital bilateral nas incidencias craniocaudal e medio-lateral obliqua, com ___ mAs e compressao adequada. Comparacao com exame de ___.",
            fraseAchados: "MAMA DIREITA: densidade ___. Nodulo/assimetria em ___ (quadrante, tamanho), margens ___, calcificacoes ___. Pielo e papila ___.|MAMA ESQUERDA: densidade ___. Nodulo/assimetria em ___, margens ___, calcificacoes ___.|AXILAS: linfonodos de aspecto habitual.|Pele e musculo peitoral sem alteracoes.",
            fraseConclusao: "Categoria BI-RADS ___: ___.",
            fraseRecomendacoes: "Conduta conforme a categoria BI-RADS. Controle em ___ meses / anos."),

        Criar(
            id: "colposcopia",
            nome: "Colposcopia",
            resumo: "Localizacao da lesao no colo e classificacao IFCPC, com fotos coloridas.",
            estiloId: "moderno",
            imagensPorFolha: 4,
            prefixo: "Foto",
            rotuloIndicacao: "INDICACAO",
            rotuloTecnica: "TECNICA",
            rotuloAchados: "ACHADOS",
            rotuloConclusao: "CLASSIFICACAO IFCPC",
            rotuloRecomendacoes: "CONDUTA",
            fraseIndicacao: "Citologia alterada / lesao suspeita / seguimento de tratamento.",
            fraseTecnica: "Colposcopia com lente de aumento ___, apos aplicacao de acido acetico 5% e solucao de Lugol, com registro fotografico.",
            fraseAchados: "COLO UTERINO: epitelio original e metaplasico presentes. Lesao acetobranca em posicao ___ (horario), extensao ___ . Vasos atipicos ___. Biopsia dirigida realizada em ___.|VAGINA E VULVA: ___ |ORIFICIO EXTERNO: ___.",
            fraseConclusao: "Achados compativeis com: IFCPC 2011 - ___ (grau 1 / grau 2 / inespecifico). Zona de transformacao tipo ___.",
            fraseRecomendacoes: "Conforme resultado da biopsia: ___. Retorno em ___ meses. Orientar sobre preservativo e seguimento."),

        Criar(
            id: "cistoscopia",
            nome: "Cistoscopia / uretrocistoscopia",
            resumo: "Achados por segmento e imagens numeradas.",
            estiloId: "hospitalar",
            imagensPorFolha: 4,
            prefixo: "Figura",
            rotuloIndicacao: "INDICACAO",
            rotuloTecnica: "TECNICA",
            rotuloAchados: "ACHADOS POR SEGMENTO",
            rotuloConclusao: "CONCLUSAO",
            rotuloRecomendacoes: "RECOMENDACOES",
            fraseIndicacao: "Hematúria / irritative voiding / controle de neoplasia vesical.",
            fraseTecnica: "Cistoscopia com aparelho rigido/flexivel ___, com registro das imagens por segmento.",
            fraseAchados: "URETRA: calibre e mucosa ___.|BEXIGA (COLO VESICAL, TRIGONO, PAREDE POSTERIOR, LATERAIS, DOMO): ___. Lesao em ___ (local, tamanho, aspecto).|OSTIOS URETERAIS: jato urinario ___.|PROSTATA (se homem): lobos __.",
            fraseConclusao: "Sem lesoes vesicais macroscopicas. ___",
            fraseRecomendacoes: "Controle citologico e endoscopico em ___ meses. Hidratacao e orientacoes."),

        Criar(
            id: "nasoendoscopia",
            nome: "Nasoendoscopia / endoscopia nasal",
            resumo: "Documentacao por cavidade e lateralidade.",
            estiloId: "azulmedico",
            imagensPorFolha: 4,
            prefixo: "Figura",
            rotuloIndicacao: "INDICACAO",
            rotuloTecnica: "TECNICA",
            rotuloAchados: "ACHADOS POR CAVIDADE",
            rotuloConclusao: "CONCLUSAO",
            rotuloRecomendacoes: "RECOMENDACOES",
            fraseIndicacao: "Obstrucao nasal / epistaxe / rinite cronica / sinusopatia.",
            fraseTecnica: "Nasoendoscopia flexivel/rigida ___, apos anestesia topica, com registro de imagens por cavidade.",
            fraseAchados: "CAVIDADE NASAL DIREITA: septo ___, conchas ___, meatos ___, secrecao ___.|CAVIDADE NASAL ESQUERDA: ___.|NASOFARINGE: rinofaringe livre, sem lesoes, coanas ___.|LARINGE (se examinada): pregas vocais moveis, sem lesoes.",
            fraseConclusao: "Desvio septal ___. Hipertrofia de conchas ___. Sem lesoes neoplasicas.",
            fraseRecomendacoes: "Tratamento clinico conforme os achados (corticosteroide topico, lavagem nasal e controle de alergia). Controle endoscopico em ___ meses se necessario."),

        Criar(
            id: "broncoscopia",
            nome: "Broncoscopia / EBUS",
            resumo: "Achados por segmento bronquico e estadiamento mediastinal.",
            estiloId: "hospitalar",
            imagensPorFolha: 4,
            prefixo: "Figura",
            rotuloIndicacao: "INDICACAO",
            rotuloTecnica: "TECNICA",
            rotuloAchados: "ACHADOS POR SEGMENTO",
            rotuloConclusao: "CONCLUSION AND STAGING",
            rotuloRecomendacoes: "RECOMENDACOES",
            fraseIndicacao: "Lesao pulmonar / linfonodomegalia mediastinal / hemoptise / estadiamento.",
            fraseTecnica: "Broncoscopia flexivel com aparelho ___, complementada por EBUS-TBNA quando indicado, sob sedacao.",
            fraseAchados: "ARVORE TRAQUEOBRONQUICA: traqueia ___, carina ___.|BRONQUIO PRINCIPAL DIREITO e segmentares: ___.|BRONQUIO PRINCIPAL ESQUERDO e segmentares: ___.|Lesao endobronquica em ___, oclusao de ___.|EBUS: linfonodos das estacoes ___ com _____ mm, puncionados ___.",
            fraseConclusao: "Achados compativeis com ___. Estadiamento N ___. Amostras enviadas para anatomopatologico e microbiologia.",
            fraseRecomendacoes: "Reavaliar com resultado anatomopatologico. Programar proxima etapa terapeutica."),

        Criar(
            id: "laparoscopia",
            nome: "Relatorio operatorio (laparoscopia)",
            resumo: "Ordem fixa do relatorio cirurgico: diagnostico, procedimento, achados, tecnica passo a passo, contagem e pos-operatorio.",
            estiloId: "premium",
            imagensPorFolha: 2,
            prefixo: "Figura",
            rotuloIndicacao: "DIAGNOSTICO PRE-OPERATORIO",
            rotuloTecnica: "PROCEDIMENTO PROPOSTO",
            rotuloAchados: "ACHADOS INTRAOPERATORIOS",
            rotuloConclusao: "TECNICA OPERATORIA PASSO A PASSO",
            rotuloRecomendacoes: "POS-OPERATORIO E PRESCRICOES",
            fraseIndicacao: "___",
            fraseTecnica: "___",
            fraseAchados: "Cavidade abdominal com ___. Figado, vesicula, estomago, colon e pelve: ___. Sinal de ___. Sem sinal de sangramento ativo no inicio do procedimento.",
            fraseConclusao: "1) Posicionamento e antissepsia. 2) Pneumoperitonio com agulha de Veress no ponto ___, pressao de ___ mmHg. 3) Tres portais: ___, ___, ___. 4) Inventario da cavidade. 5) ___. 6) Coagulacao e revisao de hemostasia. 7) Contagem de instrumentais e compressas conferida com a instrumentadora. 8) Retirada dos portais sob visao direta. 9) Sintese por planos: aponeurose ___, subcutaneo ___, pele ___. 10) Curativo. Nao houve intercorrencias.",
            fraseRecomendacoes: "Dieta liberada apos ___. Analgesia, antiemetico e antibioticoprofilaxia conforme prescricao. Deambulacao precoce. Retorno ambulatorial em ___ dias para revisao e retirada de pontos. Orientados sinais de alarme (febre, dor intensa, secrecao no portal, vomitos)."),

        Criar(
            id: "artroscopia",
            nome: "Relatorio operatorio (artroscopia)",
            resumo: "Descricao por compartimento e escalas clinicas.",
            estiloId: "moderno",
            imagensPorFolha: 4,
            prefixo: "Figura",
            rotuloIndicacao: "DIAGNOSTICO PRE-OPERATORIO",
            rotuloTecnica: "PROCEDIMENTO PROPOSTO",
            rotuloAchados: "ACHADOS POR COMPARTIMENTO",
            rotuloConclusao: "TECNICA OPERATORIA",
            rotuloRecomendacoes: "POS-OPERATORIO E REABILITACAO",
            fraseIndicacao: "___",
            fraseTecnica: "___",
            fraseAchados: "COMPARTIMENTO MEDIAL: menisco ___ , cartilagem ___ (grau de Outerbridge ___).|COMPARTIMENTO LATERAL: ___.|COMPARTIMENTO PATELOFEMORAL: ___.|LIGAMENTOS: LCA ___, LCP ___, cantos ___.|Corpos livres: ___.",
            fraseConclusao: "1) Antissepsia e campos. 2) Portais anteromedial e anterolateral. 3) Inventario articular com sonda. 4) ___. 5) Revisao de hemostasia, lavagem e sintese de portais. 6) Curativo. Sem intercorrencias.",
            fraseRecomendacoes: "Imobilizacao com ___. Crioterapia e elevacao do membro nas primeiras 72 horas. Fisioterapia a partir do ___ dia. Retorno ambulatorial em ___ dias para retirada de pontos e revisao. Sinais de alarme orientados."),

        Criar(
            id: "dermoscopia",
            nome: "Dermatoscopia / mapeamento de lesoes",
            resumo: "Imagem clinica e dermatoscopica lado a lado, com regra ABCD e acompanhamento.",
            estiloId: "fotografico",
            imagensPorFolha: 4,
            prefixo: "Foto",
            rotuloIndicacao: "INDICACAO",
            rotuloTecnica: "TECNICA",
            rotuloAchados: "ACHADOS POR LESAO",
            rotuloConclusao: "DIAGNOSTICO DERMATOSCOPICO",
            rotuloRecomendacoes: "CONDUTA",
            fraseIndicacao: "Rastreio de cancer de pele / lesao pigmentada nova ou em mudanca.",
            fraseTecnica: "Exame dermatoscopico digital com aumento de ___, polarizado/sem contato, com registro da imagem clinica e dermatoscopica da mesma lesao (antes/depois).",
            fraseAchados: "LESAO 1: topografia ___, dimensoes ___ x ___ mm, ABCD - assimetria ___, bordas ___, cor ___, diametro ___ mm. Estruturas dermatoscopicas: ___.|LESAO 2: ___.|Pele adjacente: ___.",
            fraseConclusao: "PADRAO dermatoscopico compativel com ___. Score de risco: ___.",
            fraseRecomendacoes: "Excisao/controle com dermatoscopia digital em ___ meses. Orientar fotoprotecao."),

        Criar(
            id: "odontologia",
            nome: "Documentacao odontologica intraoral",
            resumo: "Fotos por arcada e antes/depois do tratamento.",
            estiloId: "clean",
            imagensPorFolha: 6,
            prefixo: "Foto",
            rotuloIndicacao: "QUEIXA PRINCIPAL",
            rotuloTecnica: "EXAME CLINICO",
            rotuloAchados: "ACHADOS POR ARCADA/REGIAO",
            rotuloConclusao: "PLANO DE TRATAMENTO",
            rotuloRecomendacoes: "ORIENTACOES",
            fraseIndicacao: "___",
            fraseTecnica: "Inspecao com camera intraoral, sonda periodontal e radiografias quando indicadas.",
            fraseAchados: "ARCADA SUPERIOR (lado direito e esquerdo): ___.|ARCADA INFERIOR: ___.|Oclusao e guia: ___.|Mucosa e periodonto: ___.|Antes/depois do procedimento: ___.",
            fraseConclusao: "Plano de tratamento: ___. Procedimentos realizados nesta sessao: ___.",
            fraseRecomendacoes: "Orientacoes de higiene, dieta e retorno em ___ dias."),

        Criar(
            id: "fundoscopia",
            nome: "Fundoscopia / mapeamento de retina",
            resumo: "Imagem por olho (OD/OE), comparacao com exames anteriores.",
            estiloId: "pretobranco",
            imagensPorFolha: 8,
            prefixo: "Imagem",
            rotuloIndicacao: "INDICACAO",
            rotuloTecnica: "TECNICA",
            rotuloAchados: "ACHADOS POR OLHO",
            rotuloConclusao: "CONCLUSAO",
            rotuloRecomendacoes: "CONDUTA",
            fraseIndicacao: "Rastreio de retinopatia / perda visual / controle de tratamento.",
            fraseTecnica: "Retinografia colorida e quando indicado OCT e angiografia, com registro por campo e por olho.",
            fraseAchados: "OLHO DIREITO (OD): disco optico ___, escavacao ___, macula ___, vasos ___, periferia ___.|OLHO ESQUERDO (OE): ___.|Comparacao com exames anteriores: ___.",
            fraseConclusao: "Retinopatia ___ em OD e ___ em OE. Sem sinais de atividade/___.",
            fraseRecomendacoes: "Controle em ___ meses. Encaminhar para especialista quando indicado."),

        Criar(
            id: "radiologia",
            nome: "Laudo de imagem (radiologia geral)",
            resumo: "Estrutura fortemente estruturada (RSNA/RadReport): modalidade, tecnica, achados por orgao e impressao.",
            estiloId: "clean",
            imagensPorFolha: 4,
            prefixo: "Imagem",
            rotuloIndicacao: "INDICACAO",
            rotuloTecnica: "MODALIDADE E TECNICA",
            rotuloAchados: "ACHADOS",
            rotuloConclusao: "IMPRESSAO",
            rotuloRecomendacoes: "RECOMENDACOES",
            fraseIndicacao: "___",
            fraseTecnica: "___ (radiografia / tomografia / ressonancia / outro), com contraste ___ e aquisicoes padrao.",
            fraseAchados: "___ (descrever por orgao e achado, com medidas conforme o metodo)",
            fraseConclusao: "1) ___. 2) ___.",
            fraseRecomendacoes: "Correlacionar clinicamente. Exame adicional quando indicado."),
    ];
}
