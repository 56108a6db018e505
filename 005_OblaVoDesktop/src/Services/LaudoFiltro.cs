/*
 * Filters report templates and suggestions by exam topic, using text reduced to lowercase without
 * accents. TemasDoProcedimento scans the procedure's name and type against the Mapas table to
 * build a topic list. RotuloDosTemas turns that list into a screen label, and Combina tests each
 * item against it. An empty list disables filtering throughout. All matching is an ordinal
 * substring search on normalized text, so a term only matches when written in that normalized
 * form.
 */
using System.Globalization;
using System.Text;
using OblaVo.Desktop.Models;

namespace OblaVo.Desktop.Services;

public static class LaudoFiltro
{
	/// <summary>Minúsculas sem acento, para casar termos como "vesícula" com entrada sem acento (e vice-versa).</summary>
	public static string Normalizar(string texto)
	{
		// Null or whitespace yields an empty string, so callers may pass null, as the registro
		// check does.
		if (string.IsNullOrWhiteSpace(texto))
		{
			return string.Empty;
		}

		// FormD splits an accented letter into its base letter plus a combining mark (for example
		// "í" becomes "i" and a mark), and the loop below drops the marks.
		var decomposto = (texto ?? string.Empty).Normalize(NormalizationForm.FormD);
		var sb = new StringBuilder(decomposto.Length);

		foreach (var caractere in decomposto)
		{
			if (CharUnicodeInfo.GetUnicodeCategory(caractere) != UnicodeCategory.NonSpacingMark)
			{
				sb.Append(char.ToLowerInvariant(caractere));
			}
		}

		// Recomposes to FormC so any remaining composed sequences compare consistently with the
		// Mapas terms.
		return sb.ToString().Normalize(NormalizationForm.FormC);
	}

	/// <summary>
	/// Temas cobertos pelo procedimento (a partir do nome e do tipo do procedimento, normalizados).
	/// Sem procedimento escolhido retorna lista vazia = todos os exames passam pelo filtro.
	/// </summary>
	public static IReadOnlyList<string> TemasDoProcedimento(string tipoProcedimento, string nomeProcedimento, string registro = null)
	{
		// If both values are null, the text is " ", which normalizes to empty and fails the length
		// check below.
		var texto = Normalizar((nomeProcedimento ?? string.Empty) + " " + (tipoProcedimento ?? string.Empty));

		// Fewer than three non-space characters yields no topics, which Combina treats as letting
		// every item through.
		if (texto.Trim().Length < 3)
		{
			return Array.Empty<string>();
		}

		var temas = new List<string>();

		// Topics come out in Mapas order, and the break adds each topic at most once. Terms are
		// substrings, so "colon" also hits inside "colonoscopia".
		foreach (var (tema, termos) in Mapas)
		{
			foreach (var termo in termos)
			{
				if (texto.Contains(termo, StringComparison.Ordinal))
				{
					temas.Add(tema);
					break;
				}
			}
		}

		// Registro de CRO inclui o tema de odontologia.
		if (Normalizar(registro).Contains("cro", StringComparison.Ordinal) && !temas.Contains("odontologia"))
		{
			// "cro" is already a term of the odontologia topic, so a procedure name containing it
			// may have added the topic already; the Contains check keeps it from appearing twice.
			temas.Add("odontologia");
		}

		return temas;
	}

	/// <summary>Texto curto para a observação ao lado do campo de busca: quais temas estão valendo agora.</summary>
	public static string RotuloDosTemas(IReadOnlyList<string> temas)
		=> temas.Count == 0
			? "todos os exames"
			: string.Join(", ", temas.Select(tema => tema switch
			{
				"endoscopia" => "endoscopia digestiva alta",
				"colonoscopia" => "colonoscopia/colon",
				"laparoscopia" => "videolaparoscopia",
				"histeroscopia" => "histeroscopia",
				"colposcopia" => "colposcopia",
				"obstetricia" => "obstetricia",
				"ginecologia" => "ginecologia",
				"odontologia" => "odontologia",
				"tireoide" => "tireoide",
				"mama" => "mama",
				"doppler" => "Doppler",
				"ultrassom" => "ultrassonografia",
				"otorrino" => "otorrinolaringologia",
				"urologia" => "urologia",
				"pneumologia" => "pneumologia",
				_ => tema
			}));

	/// <summary>True se o modelo/sugestão combina com os temas (ou se não tem marcação que bloqueie). Vazio = sempre true.</summary>
	public static bool Combina(object item, IReadOnlyList<string> temas)
	{
		// An empty topic list means no procedure filter is active.
		if (temas.Count == 0)
		{
			return true;
		}

		// Extrair yields empty strings for missing fields and for any type other than LaudoModelo
		// or LaudoSugestao. Such items therefore pass at the next check.
		var (nome, categoria, tipoExame, conteudo) = Extrair(item);

		// Sem categoria nem tipo de exame não há marcação para bloquear.
		if (categoria.Length == 0 && tipoExame.Length == 0)
		{
			// Suggestions never carry an exam type, so a suggestion is filtered only when it has a
			// category.
			return true;
		}

		// Name, category, exam type and body text are searched together, so a term anywhere in the
		// findings or conclusion is enough. Example: with topic "ultrassom", a template whose
		// category is "Abdome" normalizes to contain "abdome", a term of that topic, and passes.
		var alvo = Normalizar(nome + " " + categoria + " " + tipoExame + " " + conteudo);

		foreach (var tema in temas)
		{
			// Checks the topic name itself before its terms. This also covers topics that have no
			// entry in Mapas.
			if (alvo.Contains(tema, StringComparison.Ordinal))
			{
				return true;
			}

			foreach (var termo in TermosDoTema(tema))
			{
				if (alvo.Contains(termo, StringComparison.Ordinal))
				{
					return true;
				}
			}
		}

		// Reached only when the item has a category or exam type and none of the active topics or
		// their terms appear in its text.
		return false;
	}

	/// <summary>
	/// FirstOrDefault on a tuple array returns a default tuple whose Termos is null for an unknown
	/// topic, hence the fallback to an empty array.
	/// </summary>
	private static IReadOnlyList<string> TermosDoTema(string tema)
		=> Mapas.FirstOrDefault(mapa => mapa.Tema == tema).Termos ?? Array.Empty<string>();

	private static (string nome, string categoria, string tipoExame, string conteudo) Extrair(object item)
		=> item switch
		{
			LaudoModelo modelo => (modelo.Nome ?? string.Empty, modelo.Categoria ?? string.Empty, modelo.TipoExame ?? string.Empty, (modelo.Achados ?? string.Empty) + " " + (modelo.Conclusao ?? string.Empty) + " " + (modelo.Conteudo ?? string.Empty)),
			LaudoSugestao sugestao => (sugestao.Nome ?? string.Empty, sugestao.Categoria ?? string.Empty, string.Empty, sugestao.Texto ?? string.Empty),
			_ => (string.Empty, string.Empty, string.Empty, string.Empty)
		};

	// Cada tema e os termos (normalizados) que o identificam.
	private static readonly (string Tema, string[] Termos)[] Mapas =
	[
		("endoscopia", ["endoscopia", "eda", "gastroscopia", "esofagogastroduodenoscopia", "endoscopico", "digestiva alta",
		                "esofago", "estomago", "duodeno", "gastrica", "gastrite", "ulcera", "h pylori", "helicobacter",
		                "varizes", "barrett", "esofagite"]),
		("colonoscopia", ["colonoscopia", "colon", "colorretal", "colorretais", "colonscopia", "retossigmoidoscopia",
		                   "retossigmoide", "polipo", "polipectomia", "diverticulo", "diverticulose", "ileo",
		                   "reto", "hemorroida", "hemorroidas", "crohn", "retocolite", "colite", "mayo"]),
		("laparoscopia", ["laparoscopia", "laparoscopica", "videolaparoscopia", "cavidade", "peritonio", "adrencias"]),
		("histeroscopia", ["histeroscopia", "histeroscopica", "cavidade uterina", "endometrio", "sinequia", "mioma submucoso", "figo"]),
		("colposcopia", ["colposcopia", "colo uterino", "juncao escamocolunar", "acetico", "hpv"]),
		("obstetricia", ["obstetrica", "obstetricia", "gestacao", "gestacional", "feto", "fetal", "prenatal", "pre-natal",
		                  "ecografia obstetrica", "morfologica", "translucencia", "placenta", "liquido amniotico",
		                  "bcf", "ccn", "peso fetal", "pfe", "grannum"]),
		("ginecologia", ["transvaginal", "ginecologico", "ginecologica", "uterina", "utero", "ovario", "ovarios",
		                  "anexial", "mioma", "miomatose", "endometrio", "pelvica feminina"]),
		("odontologia", ["odonto", "odontologica", "odontologia", "dental", "dentaria", "dentario", "dente", "dentes",
		                  "exodontia", "extracao dentaria", "endodontia", "canal radicular", "ortodontia", "periodontia",
		                  "periodontal", "dentistica", "restauracao", "protese dentaria", "implante dentario",
		                  "implante osseointegrado", "cro", "cariada", "caries", "periapical", "panoramica odontologica",
		                  "ortopantomografico", "pulpite", "abscesso dentario", "gengiva", "sangramento gengival",
		                  "molar", "incisivo", "canino", "pre-molar", "siso", "terceiro molar"]),
		("tireoide", ["tireoide", "tiroide", "tirads", "lobo tireoidiano", "istmo", "nodulo tireoidiano"]),
		("mama", ["mama", "mamaria", "mamografia", "bi-rads", "birads", "nodulo mamario", "axilar"]),
		("doppler", ["doppler", "carotida", "carotidas", "vertebral", "venoso", "trombose", "refluxo", "safena", "fluxo", "vps"]),
		("ultrassom", ["ultrassom", "ultrassonografia", "usg", "ecografia", "ecotomografia", "abdome", "abdominal",
		                "figado", "biliar", "vesicula", "colelitiase", "colecistite", "pancreas", "baco",
		                "rins", "renal", "rim", "ureter", "bexiga", "urina", "litíase", "litiase", "esteatose",
		                "partes moles", "articulacao", "joelho", "ombro", "bolsa escrotal", "ascite", "porta", "esplenomegalia"]),
		("otorrino", ["nasolaringoscopia", "laringoscopia", "videolaringoscopia", "otorrino", "laringe", "pregas vocais",
		                "rinofaringe", "adenoide", "amigdala", "disfonia", "rouquidao", "cornetos", "septo nasal"]),
		("urologia", ["cistoscopia", "urologia", "urologico", "prostata", "uretral", "uretra", "bexiga", "orificios ureterais", "hpb"]),
		("pneumologia", ["broncoscopia", "bronquio", "bronquica", "carina", "traqueia", "endobronquica"])
	];
}
