/*
 * Keeps the catalog of procedure names, exchanged as newline-separated text. Every path in and out
 * runs through NormalizeNames, which trims, drops blanks, removes case-insensitive duplicates
 * under pt-BR rules and sorts in pt-BR order. As a result, Parse, Format, NormalizeText and
 * MergeWithDefaults all produce the same canonical form. The built-in list is the union of two raw
 * arrays, normalized once when the type initializes. Empty user text falls back to that list,
 * while extra names are added to it rather than replacing it.
 */
using System.Globalization;

namespace OblaVo.Desktop.Models;

public static class ProcedureNameCatalog
{
    /// <summary>
    /// Culture-aware, case-insensitive pt-BR comparison: "biópsia" and "Biópsia" count as one name,
    /// but accented and unaccented spellings stay distinct because only case is ignored.
    /// Deduplication and sorting share this comparer, so they agree on which names are equal. It
    /// must be declared above DefaultNames, which uses it while the type initializes.
    /// </summary>
    private static readonly StringComparer PtBrNameComparer = StringComparer.Create(CultureInfo.GetCultureInfo("pt-BR"), ignoreCase: true);

    /// <summary>
    /// Base catalog entries as written; their order and casing don't matter because DefaultNames
    /// normalizes them. This array must stay above DefaultNames, because static initializers run in
    /// textual order and DefaultNames reads it during initialization.
    /// </summary>
    private static readonly string[] DefaultNamesRaw =
    [
        "Ablação cardíaca", "Ablação endometrial", "Ablação por radiofrequência", "Acesso vascular",
        "Adenoidectomia", "Amigdalectomia", "Amputação", "Anastomose intestinal", "Angiografia",
        "Angiografia cerebral", "Angiografia coronária", "Angiografia de membros inferiores",
        "Angiografia pulmonar", "Angioplastia", "Angioplastia coronária", "Angioplastia periférica",
        "Angiotomografia", "Angiotomografia cerebral", "Angiotomografia coronária",
        "Angiotomografia de aorta", "Anuscopia", "Apendicectomia", "Arteriografia",
        "Arteriografia cerebral", "Artrodese", "Artroplastia", "Artroscopia", "Artroscopia de cotovelo",
        "Artroscopia de joelho", "Artroscopia de ombro", "Artroscopia de quadril",
        "Artroscopia de tornozelo", "Audiometria", "Avaliação endoscópica da deglutição",
        "Biópsia", "Biópsia broncoscópica", "Biópsia cirúrgica", "Biópsia de linfonodo",
        "Biópsia de mama", "Biópsia de pele", "Biópsia endoscópica", "Biópsia guiada por imagem",
        "Biópsia hepática", "Biópsia prostática", "Biópsia renal", "Biópsia transbrônquica",
        "Blefaroplastia", "Broncoscopia", "Broncoscopia com lavado", "Broncoscopia diagnóstica",
        "Broncoscopia terapêutica", "Cálculo ureteral - tratamento endoscópico", "Capsulotomia",
        "Cardioversão", "Cateterismo cardíaco", "Cauterização", "Cauterização de lesão",
        "Cauterização nasal", "Cavernosografia", "Cesariana", "Cirurgia bariátrica",
        "Cirurgia bucomaxilofacial", "Cirurgia cardíaca", "Cirurgia de catarata", "Cirurgia de coluna",
        "Cirurgia de hérnia", "Cirurgia de joelho", "Cirurgia de mão", "Cirurgia de ombro",
        "Cirurgia de próstata", "Cirurgia de quadril", "Cirurgia de tireoide",
        "Cirurgia dermatológica", "Cirurgia endoscópica", "Cirurgia ginecológica",
        "Cirurgia laparoscópica", "Cirurgia neurológica", "Cirurgia odontológica",
        "Cirurgia oftalmológica", "Cirurgia ortopédica", "Cirurgia otorrinolaringológica",
        "Cirurgia plástica", "Cirurgia torácica", "Cirurgia urológica", "Cirurgia vascular",
        "Cistolitotripsia", "Cistoscopia", "Cistoscopia diagnóstica", "Cistoscopia terapêutica",
        "Colectomia", "Colecistectomia", "Colecistectomia laparoscópica",
        "Colocação de cateter", "Colocação de dreno", "Colonoscopia", "Colonoscopia com biópsia",
        "Colonoscopia com polipectomia", "Colposcopia", "Conização do colo uterino", "Criocauterização",
        "Curetagem uterina", "Dacriocistorrinostomia", "Densitometria óssea",
        "Derivação ventricular", "Dermatoscopia", "Desbridamento cirúrgico",
        "Dilatação esofágica", "Dilatação uretral", "Drenagem de abscesso", "Drenagem torácica",
        "Drenagem ventricular", "Ecoendoscopia", "Ecocardiograma", "Ecocardiograma transesofágico",
        "Ecodoppler", "Ecodoppler arterial", "Ecodoppler carotídeo", "Ecodoppler venoso",
        "Eletrocardiograma", "Eletroencefalograma", "Eletroneuromiografia",
        "Endoscopia digestiva alta", "Endoscopia nasal", "Endoscopia otológica",
        "Endoscopia urológica", "Enteroscopia", "Enucleação prostática",
        "Esofagogastroduodenoscopia", "Estapedotomia", "Exame de fundo de olho",
        "Exérese de cisto", "Exérese de lesão", "Facectomia", "Facoemulsificação",
        "Faringolaringoscopia", "Flebografia", "Fotocoagulação", "Fundoscopia",
        "Gastrectomia", "Gastrostomia", "Herniorrafia", "Histerectomia", "Histerectomia subtotal",
        "Histerectomia total", "Histeroscopia", "Histeroscopia cirúrgica", "Histeroscopia diagnóstica",
        "Implante coclear", "Implante dentário", "Implante de dispositivo cardíaco", "Laminectomia",
        "Laparoscopia", "Laparoscopia diagnóstica", "Laringoscopia", "Laringoscopia direta",
        "Laringoscopia indireta", "Litotripsia", "Mamografia", "Mapeamento de retina",
        "Mastoidectomia", "Microcirurgia", "Miringotomia", "Nefrectomia",
        "Nefrolitotripsia percutânea", "Neuroendoscopia", "Oftalmoscopia", "Orquiectomia",
        "Osteossíntese", "Otoscopia", "Paracentese", "Passagem de cateter venoso central", "Polipectomia",
        "Prostatectomia", "Raio-X contrastado", "Radiografia", "Radiografia de abdome",
        "Radiografia de coluna", "Radiografia de crânio", "Radiografia de tórax",
        "Radiografia odontológica", "Reconstituição tomográfica 3D", "Retirada de corpo estranho",
        "Retirada de dreno", "Retossigmoidoscopia", "Retossigmoidoscopia flexível",
        "Ressonância magnética", "Ressonância magnética cardíaca", "Ressonância magnética cerebral",
        "Ressonância magnética de abdome", "Ressonância magnética de coluna",
        "Ressonância magnética de joelho", "Ressonância magnética de pelve",
        "Ressonância magnética de próstata", "Rinoscopia", "Septoplastia", "Sinusectomia",
        "Sutura cirúrgica", "Tenorrafia", "Timpanoplastia", "Tireoidectomia",
        "Tomografia computadorizada", "Tomografia computadorizada de abdome",
        "Tomografia computadorizada de coluna", "Tomografia computadorizada de crânio",
        "Tomografia computadorizada de seios da face", "Tomografia computadorizada de tórax",
        "Traqueostomia", "Ureterolitotripsia", "Ureterorrenolitotripsia", "Ureteroscopia",
        "Uretrocistoscopia", "Uretroscopia", "Ultrassonografia", "Ultrassonografia abdominal",
        "Ultrassonografia com Doppler", "Ultrassonografia de mama",
        "Ultrassonografia de tireoide", "Ultrassonografia endovaginal",
        "Ultrassonografia obstétrica", "Ultrassonografia pélvica", "Videobroncoscopia",
        "Videocolonoscopia", "Videocolposcopia", "Videoendoscopia", "Videohisteroscopia",
        "Videolaparoscopia", "Videolaringoscopia", "Videonasofibroscopia", "Videotoscopia"
    ];

    /// <summary>
    /// Entries merged after the base list. An entry that repeats a base name ignoring case is
    /// dropped, and the base spelling wins because it comes first in the concatenation and Distinct
    /// keeps first occurrences. It has the same ordering constraint relative to DefaultNames.
    /// </summary>
    private static readonly string[] ExtendedNamesRaw =
    [
        "Abdominoplastia", "Alongamento de membro", "Amniocentese", "Ampliação de uretra",
        "Aparelho gessado", "Apendicectomia laparoscópica", "Apendicectomia pediátrica",
        "Arteriografia de membros superiores", "Artrodese de coluna cervical",
        "Artrodese de coluna lombar", "Artrodese de tornozelo", "Artroplastia de joelho",
        "Artroplastia de ombro", "Artroplastia de quadril", "Artroscopia de punho", "Aspiração de cisto",
        "Biópsia de bexiga", "Biópsia de laringe", "Biópsia de mama guiada por ultrassom",
        "Biópsia de medula óssea", "Biópsia de tireoide", "Biópsia hepática guiada",
        "Biópsia óssea", "Bloqueio anestésico", "Bloqueio de nervo periférico",
        "Broncoscopia com biópsia", "Bypass gástrico em Y de Roux", "Capsulotomia a laser",
        "Cateterismo percutâneo coronário", "Cauterização de lesão de pele", "Cauterização de NIC",
        "Cauterização de verrugas genitais", "Cerclagem uterina", "Cicatriz - correção",
        "Cirurgia bariátrica por laparoscopia", "Cirurgia conservadora da mama",
        "Cirurgia da incontinência urinária", "Cirurgia de aneurisma cerebral", "Cirurgia de Barrett",
        "Cirurgia de catarata com lente intraocular", "Cirurgia de endometriose",
        "Cirurgia de fimose", "Cirurgia de glândulas salivares", "Cirurgia de prolapso retal",
        "Cirurgia de refluxo gastroesofágico", "Cirurgia de rinossinusite crônica",
        "Cirurgia de unha encravada", "Cirurgia de urgência abdominal", "Cirurgia de varizes",
        "Cistectomia parcial", "Cistectomia radical", "Cistoscopia com biópsia", "Cistostomia",
        "Colectomia direita", "Colectomia esquerda", "Colectomia total", "Colangiografia",
        "Colangiografia endoscópica retrógrada", "Coledocotomia", "Colocação de cateter duplo J",
        "Colocação de filtro de veia cava", "Colpoperineoplastia", "Colposcopia com biópsia",
        "Complementação mamária", "Correção de aneurisma de aorta", "Correção de criptorquidia",
        "Correção de desvio de septo", "Correção de estrabismo", "Correção de fratura de clavícula",
        "Correção de fratura de fêmur", "Correção de fratura de mão", "Correção de fratura de pelve",
        "Correção de fratura de rádio", "Correção de fratura de tíbia", "Correção de fratura de úmero",
        "Correção de gastrosquise", "Correção de hidrocele", "Correção de hidrocele pediátrica",
        "Correção de hérnia abdominal", "Correção de hérnia epigástrica", "Correção de hérnia femoral",
        "Correção de hérnia hiatal", "Correção de hérnia incisional", "Correção de hérnia inguinal",
        "Correção de hérnia inguinal laparoscópica", "Correção de hérnia inguinal pediátrica",
        "Correção de hérnia umbilical", "Correção de insuficiência venosa", "Correção de onfalocele",
        "Correção de varicocele", "CPRE", "Craniotomia", "Craniotomia para tumor",
        "Dacriocistectomia", "Densidade mineral óssea", "Derivação biliodigestiva",
        "Derivação ventrículo-peritoneal", "Dermolipectomia", "Desbridamento de ferida",
        "Descompressão de medula", "Descompressão de nervo", "Descompressão do túnel do carpo",
        "Drenagem biliar percutânea", "Drenagem de abscesso cutâneo", "Drenagem de coleção abdominal",
        "Drenagem de hematoma intracraniano", "Duodenopancreatectomia", "Ecoendoscopia com punção",
        "Eletrocoagulação", "Endarterectomia de carótida", "Endoscopia digestiva alta com biópsia",
        "Enterectomia", "Enxerto de pele", "Enxerto ósseo", "Epiduroscopia", "Esvaziamento cervical",
        "Esplenectomia", "Eventroplastia", "Exérese de nevus", "Exérese de tumor", "Faceplastia",
        "Faringoplastia", "Fissurectomia", "Fistulectomia", "Fistulotomia", "Fixação externa",
        "Fixação interna", "Fotocoagulação a laser", "Fundoplicatura a Nissen", "Gastrectomia parcial",
        "Gastrectomia total", "Gastrectomia vertical", "Gastroplastia", "Hemicolectomia",
        "Hemorroidectomia", "Hepatectomia", "Hernioplastia com tela", "Histerectomia abdominal",
        "Histerectomia laparoscópica", "Histerectomia vaginal", "Histeroscopia com biópsia",
        "Histeroscopia cirúrgica com polipectomia", "Histerossalpingografia", "Holter 24 horas", "Implante de cardiodesfibrilador",
        "Implante de neuroestimulador", "Implante de marcapasso cardíaco", "Injeção intravítrea",
        "Jejunostomia", "Laparoscopia exploradora", "Laparotomia exploradora",
        "Laringectomia parcial", "Laringectomia total", "Laqueadura tubária", "Liberação do manguito rotador",
        "Linfadenectomia axilar", "Linfadenectomia", "Lipoaspiração", "Litotripsia extracorpórea",
        "Mamoplastia de aumento", "Mamoplastia redutora", "MAPA de pressão arterial", "Marsupialização de cisto",
        "Mastectomia com reconstrução", "Mastectomia radical", "Mastectomia simples",
        "Meniscectomia", "Microcirurgia de laringe", "Microdiscectomia", "Miomectomia",
        "Nefrectomia parcial", "Nefrectomia radical", "Neurotomia", "Ooforectomia",
        "Orquidopexia", "Osteossíntese com placa", "Osteotomia", "Otoplastia", "Pancreatectomia",
        "Papilotomia endoscópica", "Paratireoidectomia", "Parto normal", "Perineoplastia",
        "Pesquisa de linfonodo sentinela", "Pieloplastia", "Piloroplastia", "Polissonografia",
        "Prótese auditiva - implante", "Prostatectomia radical", "Punção aspirativa guiada por ultrassom",
        "Quadrantectomia", "Reconstrução do ligamento cruzado anterior", "Reconstrução mamária",
        "Redução de luxação", "Reimplante ureteral", "Remoção de corpo estranho ocular",
        "Reparo de tendão de Aquiles", "Ressecção transuretral da bexiga",
        "Ressecção transuretral da próstata", "Retalho cutâneo", "Retirada de tumor cerebral",
        "Reversão de vasectomia", "Revascularização do miocárdio", "Rinoplastia",
        "Salpingectomia", "Segmentectomia hepática", "Septoplastia com turbinectomia",
        "Sigmoidectomia", "Simpatectomia", "Sinusectomia endoscópica", "Sling suburetral",
        "Teste ergométrico", "Tireoidectomia parcial", "Transplante de córnea", "Trabeculectomia", "Traqueostomia eletiva",
        "Tratamento de condiloma anal", "Tratamento de endometriose profunda",
        "Tratamento de estenose hipertrófica do piloro", "Tratamento de fasceíte plantar",
        "Tratamento de hálux valgo", "Trombectomia", "Troca valvar aórtica",
        "Troca valvar mitral", "Turbinectomia", "Ureterolitotripsia flexível",
        "Ureteroneocistostomia", "Vasectomia", "Videolaparoscopia ginecológica", "Vitrectomia",
        "Vulvectomia"
    ];

    /// <summary>
    /// Computed once: both arrays are concatenated, normalized and materialized with ToArray. The
    /// comparer and both arrays are therefore read here during type initialization, and all later
    /// calls share the resulting sorted array.
    /// </summary>
    public static IReadOnlyList<string> DefaultNames { get; } =
        NormalizeNames(DefaultNamesRaw.Concat(ExtendedNamesRaw)).ToArray();

    /// <summary>
    /// Rebuilt on every access. Since DefaultNames is already normalized, Format only joins it with
    /// the platform newline.
    /// </summary>
    public static string DefaultText => Format(DefaultNames);

    /// <summary>
    /// Text with no usable name (null, empty or only blank lines) resets to the full default list
    /// instead of an empty catalog. Any other text is kept as the user's own list, normalized but
    /// not merged with the defaults, so names the user removed stay removed.
    /// </summary>
    public static string NormalizeText(string? text)
    {
        var parsed = Parse(text);
        return parsed.Count == 0 ? DefaultText : Format(parsed);
    }

    /// <summary>
    /// Adds names to the defaults instead of replacing them. Defaults come first in the sequence,
    /// so an extra that differs from a default only by case keeps the default spelling. For
    /// example, extras "biópsia" and "Novo exame" give the default list with only "Novo exame"
    /// added, in its sorted position.
    /// </summary>
    public static string MergeWithDefaults(IEnumerable<string> extraNames) =>
        Format(DefaultNames.Concat(extraNames.Where(name => !string.IsNullOrWhiteSpace(name))));

    public static IReadOnlyList<string> Parse(string? text)
    {
        // Returns an empty list, not null, for missing or blank text; NormalizeText relies on
        // Count == 0 to detect this.
        if (string.IsNullOrWhiteSpace(text)) return [];
        // Splits on CR and LF separately, so a CRLF break leaves an empty piece, which
        // RemoveEmptyEntries drops after TrimEntries has also emptied space-only lines. For
        // example, "b\r\n A \r\na" yields "b", "A", "a". Deduplication keeps "b" and "A", and
        // sorting gives "A", "b".
        var names = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return NormalizeNames(names).ToArray();
    }

    /// <summary>
    /// Re-normalizes before joining, so input may be in any order and contain duplicates or blanks.
    /// Formatting already formatted text returns it unchanged, and no names gives an empty string.
    /// </summary>
    public static string Format(IEnumerable<string> names) => string.Join(Environment.NewLine, NormalizeNames(names));

    /// <summary>
    /// Canonicalization shared by every public member. Null entries pass the first Select through
    /// ?. and are then dropped along with blank ones. Distinct keeps the first occurrence's casing,
    /// so sequence order decides which spelling wins. The query is lazy and runs only when a caller
    /// enumerates it through ToArray or string.Join.
    /// </summary>
    private static IEnumerable<string> NormalizeNames(IEnumerable<string> names) =>
        names
            .Select(name => name?.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!)
            .Distinct(PtBrNameComparer)
            .OrderBy(name => name, PtBrNameComparer);
}
