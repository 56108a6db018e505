using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using OblaVo.Core.Storage;

namespace OblaVo.Desktop.Services;

// Logs de uso e diagnostico do OblaVo: um arquivo .log POR DIA na pasta de logs, append a cada linha.
// Falha de log NUNCA derruba o programa. O kit "Gerar log de uso" comeca pelo resumo.txt (versao, maquina, memoria)
// e junta os ultimos 30 dias de logs do OblaVo E do motor do WhatsApp.
internal static class OblaVoLog
{
    // Quantos dias de log para tras ficam no diretorio (o que passar disso e apagado, na hora de escrever e na hora de limpar).
    public const int DiasMantidos = 30;

    // Arquivo acima disso fica fora do pacote de suporte.
    private const long TamanhoMaximoNoPacote = 256L * 1024L * 1024L;

    // Escritas serializadas: varias threads podem escrever juntas no mesmo arquivo do dia.
    private static readonly object Gate = new();
    private static string? _caminhoDaPasta;

    /// <summary>
    /// Lazily resolved once; not locked, so concurrent first calls may resolve it twice with the
    /// same result.
    /// </summary>
    public static string PastaDeLogs =>
        _caminhoDaPasta ?? (_caminhoDaPasta = OblaVoPaths.ResolveDefault().LogDirectory);

    // Evento esperado do uso.
    public static void Info(string area, string mensagem)
    {
        Escrever("INFO", area, mensagem, null);
    }

    // Algo fora do esperado, mas sem quebra.
    public static void Warn(string area, string mensagem) => Escrever("AVISO", area, mensagem, null);

    // Quebra recuperavel: o fluxo trata e segue (ex.: foto de suporte que nao salvou).
    public static void Error(string area, string mensagem, Exception? excecao = null) => Escrever("ERRO", area, mensagem, excecao);

    // Quebra que antecede o encerramento do programa (exceção nao tratada).
    public static void Crash(string area, Exception excecao) => Escrever("CRASH", area, excecao?.Message ?? "falha sem detalhe", excecao);

    // Append em UTF-8, com cabecalho na criacao. LimparLogsAntigos roda a cada escrita: e barato (a pasta nao passa de ~30 arquivos)
    // e mantem o limite de 30 dias vivo sem precisar de agendador.
    private static void Escrever(string nivel, string area, string mensagem, Exception? excecao)
    {
        try
        {
            string pasta = PastaDeLogs;
            Directory.CreateDirectory(pasta);
            DateTimeOffset agora = DateTimeOffset.Now;
            // Date in the file name follows local time, so a line near midnight goes to the file
            // of the local day.
            string arquivoDoDia = Path.Combine(pasta, "oblavo-" + agora.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".log");

            var sb = new StringBuilder(256);
            sb.Append(agora.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", System.Globalization.CultureInfo.InvariantCulture))
                .Append(" [").Append(nivel).Append("] [").Append(area).Append("] ")
                .Append((mensagem ?? string.Empty).Replace("\r", " ").Replace("\n", " "));
            if (excecao != null)
            {
                // The exception text (with stack) goes on following lines, which the level filter
                // of UltimasFalhas never picks up.
                sb.AppendLine().Append(excecao);
            }
            sb.AppendLine();

            lock (Gate)
            {
                // Existence check and header write sit inside the lock, so two threads creating
                // the day's file write the header only once.
                if (!File.Exists(arquivoDoDia))
                {
                    File.AppendAllText(arquivoDoDia, Cabecalho(agora), Encoding.UTF8);
                }

                File.AppendAllText(arquivoDoDia, sb.ToString(), Encoding.UTF8);
            }

            // Runs outside the lock on every write; its own errors are caught there or below.
            LimparLogsAntigos();
        }
        catch
        {
            // Log nunca derruba o programa.
        }
    }

    private static string Cabecalho(DateTimeOffset agora) =>
        "# OblaVo — log de uso e diagnóstico" + Environment.NewLine
        + "# Versão: " + ApplicationBuildInfo.Current.ProductVersion + " · Compilação: " + ApplicationBuildInfo.Current.BuildCode + Environment.NewLine
        + "# Máquina: " + Environment.MachineName + " · Usuário: " + Environment.UserName + " · Windows: " + Environment.OSVersion?.ToString() + Environment.NewLine
        + "# Início do arquivo: " + agora.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) + Environment.NewLine;

    // Apaga logs com mais de 30 dias. Tambem roda na escrita (nao precisa chamar fora).
    public static void LimparLogsAntigos()
    {
        try
        {
            string pasta = PastaDeLogs;
            if (!Directory.Exists(pasta))
            {
                return;
            }

            // DiasMantidos 30 keeps today plus 29 earlier days: on the 31st, files dated before
            // the 2nd are deleted.
            DateTime limite = DateTime.Now.Date.AddDays(-(DiasMantidos - 1));
            foreach (string arquivo in Directory.GetFiles(pasta, "oblavo-*.log"))
            {
                string nome = Path.GetFileNameWithoutExtension(arquivo);
                // The date is taken from the last 8 characters of the name; names that do not
                // parse are never deleted here.
                if (DateTime.TryParseExact(nome.Length >= 8 ? nome[^8..] : string.Empty, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime dataDoArquivo) && dataDoArquivo < limite)
                {
                    try
                    {
                        File.Delete(arquivo);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Em uso: fica para a proxima rodada.
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Limpeza oportunista: se a pasta estiver inacessivel, fica para a proxima rodada.
        }
    }

    // Kit de suporte: zip da pasta de logs do OblaVo + do motor do WhatsApp (arquivos dos ultimos 30 dias) +
    // resumo.txt (versao, maquina, logs dos dois lados, ultimas falhas). Devolve o caminho do zip.
    public static string CriarPacoteDeLogs() => CriarPacoteDeLogs(out _);

    // O que nao entrou no zip (em uso por outro programa ou acima de 256MB) volta em arquivosForaDoPacote e sai no resumo.
    public static string CriarPacoteDeLogs(out IReadOnlyList<string> arquivosForaDoPacote)
    {
        var fora = new List<string>();
        arquivosForaDoPacote = fora;
        string pasta = PastaDeLogs;
        Directory.CreateDirectory(pasta);
        string pastaDePacotes = Path.Combine(pasta, "Enviados");
        Directory.CreateDirectory(pastaDePacotes);
        // Old kits are pruned before the new one is created, so the new zip is never a candidate.
        LimparPacotesAntigos(pastaDePacotes);

        // Second resolution in the name; two kits in the same second overwrite each other through
        // FileMode.Create.
        string caminhoDoPacote = Path.Combine(
            pastaDePacotes,
            "oblavo-logs-" + Environment.MachineName + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip");

        using (var arquivo = new FileStream(caminhoDoPacote, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var zip = new ZipArchive(arquivo, ZipArchiveMode.Create))
        {
            DateTime limite = DateTime.Now.Date.AddDays(-(DiasMantidos - 1));
            foreach (string log in Directory.GetFiles(pasta, "oblavo-*.log"))
            {
                string nome = Path.GetFileNameWithoutExtension(log);
                // Same cutoff as the cleanup, but names that do not parse are included rather than
                // skipped.
                if (!DateTime.TryParseExact(nome.Length >= 8 ? nome[^8..] : string.Empty, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dataDoArquivo) || dataDoArquivo >= limite)
                {
                    AdicionarAoPacote(zip, log, "logs/" + Path.GetFileName(log), fora);
                }
            }

            // The summary is written after the files so that fora already lists everything left
            // out.
            IncluirLogsDoWhatsApp(zip, fora);

            using (var resumo = new StreamWriter(zip.CreateEntry("resumo.txt", CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
            {
                resumo.WriteLine("OblaVo — resumo para o suporte");
                resumo.WriteLine("Versão: " + ApplicationBuildInfo.Current.ProductVersion + " · Compilação: " + ApplicationBuildInfo.Current.BuildCode);
                resumo.WriteLine("Máquina: " + Environment.MachineName + " · Usuário: " + Environment.UserName);
                resumo.WriteLine("Windows: " + Environment.OSVersion?.ToString() + " · 64 bits: " + Environment.Is64BitOperatingSystem.ToString());
                // WorkingSet is this process's memory, not the machine's.
                resumo.WriteLine("Memória: " + (Environment.WorkingSet / 1024L / 1024L).ToString() + " MB em uso");
                resumo.WriteLine("Pasta de dados: " + OblaVoPaths.ResolveDefault().RootDirectory);
                resumo.WriteLine("Enviado em: " + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
                resumo.WriteLine("Dias de log no pacote: " + DiasMantidos.ToString());
                foreach (string linha in ResumoDoWhatsApp())
                {
                    resumo.WriteLine(linha);
                }

                resumo.WriteLine();
                resumo.WriteLine("Últimas falhas registradas:");
                // Reads from the log folder on disk, so today's lines written up to this moment
                // count.
                foreach (string falha in UltimasFalhas(pasta, 20))
                {
                    resumo.WriteLine(falha);
                }

                if (fora.Count > 0)
                {
                    resumo.WriteLine();
                    resumo.WriteLine("Arquivos que ficaram fora do pacote (em uso por outro programa ou acima do limite):");
                    foreach (string nomeFora in fora)
                    {
                        resumo.WriteLine("- " + nomeFora);
                    }
                }
            }
        }

        return caminhoDoPacote;
    }

    // Copia o arquivo para o zip lendo com compartilhamento total (o log do dia pode estar aberto). Em uso ou grande demais: vai para "fora".
    private static void AdicionarAoPacote(ZipArchive zip, string caminho, string nomeNoPacote, List<string> fora)
    {
        try
        {
            byte[] conteudo;
            // ReadWrite|Delete sharing lets the read succeed while the logger appends or the
            // cleanup deletes.
            using (var origem = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Size check before reading, because the whole file is buffered in memory; 256 MB
                // is 268,435,456 bytes.
                if (origem.Length > TamanhoMaximoNoPacote)
                {
                    fora.Add(Path.GetFileName(caminho));
                    return;
                }

                using (var memoria = new MemoryStream())
                {
                    origem.CopyTo(memoria);
                    // Buffered fully before the zip entry opens, so a read failure leaves no
                    // half-written entry.
                    conteudo = memoria.ToArray();
                }
            }

            using (Stream destino = zip.CreateEntry(nomeNoPacote, CompressionLevel.Optimal).Open())
            {
                destino.Write(conteudo, 0, conteudo.Length);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            fora.Add(Path.GetFileName(caminho));
        }
    }

    // Pacotes enviados ha mais de 30 dias saem da pasta.
    private static void LimparPacotesAntigos(string pastaDePacotes)
    {
        try
        {
            if (!Directory.Exists(pastaDePacotes))
            {
                return;
            }

            DateTime limite = DateTime.Now.Date.AddDays(-(DiasMantidos - 1));
            foreach (string pacote in Directory.GetFiles(pastaDePacotes))
            {
                try
                {
                    // Uses last write time, not the name, since kit names carry a time suffix
                    // after the date.
                    if (File.GetLastWriteTime(pacote) < limite)
                    {
                        File.Delete(pacote);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static void IncluirLogsDoWhatsApp(ZipArchive zip, List<string> fora)
    {
        try
        {
            string pasta = PastaDeLogsDoMotor();
            if (!Directory.Exists(pasta))
            {
                return;
            }

            DateTime limite = DateTime.Now.Date.AddDays(-(DiasMantidos - 1));
            foreach (string log in Directory.GetFiles(pasta, "*.log"))
            {
                try
                {
                    // Engine logs are filtered by last write time because their names are not
                    // assumed to carry a date.
                    if (File.GetLastWriteTime(log) < limite)
                    {
                        continue;
                    }

                    AdicionarAoPacote(zip, log, "whatsapp/" + Path.GetFileName(log), fora);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static IEnumerable<string> ResumoDoWhatsApp()
    {
        string pasta = PastaDeLogsDoMotor();
        if (!Directory.Exists(pasta))
        {
            yield return "WhatsApp: nenhum log do motor nesta máquina (motor nunca subiu).";
            yield break;
        }

        var arquivos = new List<string>();
        try
        {
            arquivos.AddRange(Directory.GetFiles(pasta, "*.log"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        if (arquivos.Count == 0)
        {
            yield return "WhatsApp: motor sem log gravado até agora.";
            yield break;
        }

        // The newest engine file is chosen by last write time, not by name.
        FileInfo ultimo = arquivos.Select(caminho => new FileInfo(caminho)).OrderByDescending(info => info.LastWriteTime).First();
        yield return "WhatsApp: " + arquivos.Count.ToString() + " arquivo(s) de log do motor; último: " + ultimo.Name
            + " (" + ultimo.Length.ToString() + " bytes, " + ultimo.LastWriteTime.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ").";
    }

    private static string PastaDeLogsDoMotor() =>
        Path.Combine(OblaVoPaths.ResolveDefault().RootDirectory, "whatsapp", "Logs");

    // As falhas mais recentes (ERRO, AVISO, CRASH), do arquivo mais novo para o mais velho.
    private static IEnumerable<string> UltimasFalhas(string pasta, int quantidade)
    {
        var falhas = new List<string>();
        // Descending name order equals newest day first because names embed yyyyMMdd.
        foreach (string arquivo in Directory.GetFiles(pasta, "oblavo-*.log").OrderByDescending(nome => nome))
        {
            try
            {
                List<string> linhas = File.ReadLines(arquivo)
                    .Where(linha => linha.Contains("[ERRO]", StringComparison.Ordinal) || linha.Contains("[AVISO]", StringComparison.Ordinal) || linha.Contains("[CRASH]", StringComparison.Ordinal))
                    .ToList();
                // Walks lines backwards so the newest failures of each file come first, stopping
                // at the requested count, e.g. 20.
                for (int i = linhas.Count - 1; i >= 0 && falhas.Count < quantidade; i--)
                {
                    falhas.Add(Path.GetFileName(arquivo) + " · " + linhas[i]);
                }
            }
            catch (IOException)
            {
            }

            if (falhas.Count >= quantidade)
            {
                break;
            }
        }

        return falhas;
    }
}
