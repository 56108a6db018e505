/*
 * Registers, unregisters or verifies a virtual camera COM DLL for each architecture the OS runs,
 * and returns a process exit code. Main reads the action and the --user, --log and --root options,
 * then calls Executar once per architecture. Executar finds the DLL and an optional probe
 * executable in candidate folders, runs regsvr32, and then runs the probe to check that video
 * arrives. Failures become CameraException values whose code Main returns. Escrever echoes each
 * message to the console and appends it to the log file, which depends on _log being set first.
 */
using System.Globalization;
using System.Diagnostics;
using Microsoft.Win32;

namespace OblaVo.VirtualCamera.Setup;

internal static class Program
{
    /// <summary>
    /// Under HKCU, in the registry view that matches the architecture, this key and DeviceKey are
    /// deleted after each machine-wide (non --user) register or unregister.
    /// </summary>
    private const string ClassKey = @"SOFTWARE\Classes\CLSID\{6C671001-348C-4D77-B9E0-AE0A30B33E2A}";
    private const string DeviceKey = @"SOFTWARE\Classes\CLSID\{860BB310-5D01-11D0-BD3B-00A0C911CE86}\Instance\OblaVo Virtual Camera";
    /// <summary>
    /// Exit codes returned by Main; any exception that is not a CameraException maps to
    /// CodigoFalhaNoRegistro.
    /// </summary>
    private const int CodigoOk = 0;
    private const int CodigoComponenteAusente = 10;
    private const int CodigoFalhaNoRegistro = 11;
    private const int CodigoFalhaNaVerificacao = 12;
    private const int CodigoUsoInvalido = 64;
    /// <summary>
    /// Limit for each child process started by Run, whether regsvr32 or the probe.
    /// </summary>
    private const int TempoLimiteSegundos = 30;

    public static int Main(string[] args)
    {
        // Keeps only positional arguments: it drops anything starting with "--" and the value
        // after --log or --root. For example, ["--log","a.txt","/Uninstall"] leaves
        // ["/Uninstall"]. The value-less --user does not swallow the next argument.
        var argumentos = args.Where((argumento, indice) => !argumento.StartsWith("--", StringComparison.Ordinal)
            && (indice == 0 || !(string.Equals(args[indice - 1], "--log", StringComparison.OrdinalIgnoreCase) || string.Equals(args[indice - 1], "--root", StringComparison.OrdinalIgnoreCase)))).ToArray();
        // Set before the first Escrever so that every message, including the first, reaches the
        // log.
        _log = LerValorDoArgumento(args, "--log");
        try
        {
            // "/Verify" becomes "verify". With no positional argument the action defaults to
            // install.
            var action = argumentos.FirstOrDefault()?.TrimStart('/').ToLowerInvariant() ?? "install";
            var user = args.Contains("--user", StringComparer.OrdinalIgnoreCase);
            // An unknown action returns 64 before anything is printed or logged.
            if (action is not ("install" or "uninstall" or "verify")) return CodigoUsoInvalido;
            Escrever($"Camera OblaVo: acao '{action}' ({(user ? "usuario" : "computador")}).");
            var avisos = new List<string>();
            // On 64-bit Windows x64 runs first, then x86. On 32-bit Windows only x86 runs.
            foreach (var architecture in Environment.Is64BitOperatingSystem ? (string[])["x64", "x86"] : ["x86"])
            {
                // Only the x86 pass on a 64-bit OS is optional: its exceptions become warnings and
                // the loop ends normally. Any other failure goes to the catch blocks below.
                var versaoOpcional = Environment.Is64BitOperatingSystem && architecture == "x86";
                try { Executar(architecture, action, user); }
                catch (Exception fault) when (versaoOpcional)
                {
                    var aviso = $"camera de 32 bits nao registrada ({fault.Message})";
                    avisos.Add(aviso);
                    Escrever($"[aviso] {aviso}");
                }
            }
            foreach (var aviso in avisos) Console.WriteLine($"Aviso: {aviso}");
            if (action == "uninstall") Escrever(avisos.Count == 0 ? "Camera OblaVo removida." : "Camera OblaVo removida (o componente de 32 bits ja nao estava registrado).");
            else if (avisos.Count == 0) Escrever("Camera OblaVo verificada com recebimento de video.");
            else
            {
                Escrever("Camera OblaVo de 64 bits verificada com recebimento de video.");
                Escrever("O componente de 32 bits nao foi registrado; use um aplicativo de reuniao de 64 bits ou libere a pasta C:\\Program Files\\OblaVo no antivirus.");
            }
            return CodigoOk;
        }
        catch (CameraException fault)
        {
            // The exception's own code becomes the exit code, such as 10 for a missing DLL.
            Console.Error.WriteLine(fault.Message);
            Escrever($"[erro {fault.Codigo.ToString(CultureInfo.InvariantCulture)}] {fault.Message}");
            return fault.Codigo;
        }
        catch (Exception fault)
        {
            Console.Error.WriteLine(fault.Message);
            Escrever($"[erro] {fault.Message}");
            return CodigoFalhaNoRegistro;
        }
    }

    /// <summary>
    /// Steps run in a fixed order: locate the DLL, which is required; locate the probe; call
    /// regsvr32 unless the action is verify; clean HKCU; then run the probe unless the action is
    /// uninstall.
    /// </summary>
    private static void Executar(string architecture, string action, bool user)
    {
        // --root is read from Environment.GetCommandLineArgs, not from Main's filtered array.
        var pastas = PastasCandidatas();
        var dllNome = $"OblaVo.VirtualCamera.{architecture}.dll";
        var probeNome = $"OblaVo.VirtualCamera.Probe.{architecture}.exe";
        var dll = string.Empty;
        foreach (var pasta in pastas)
        {
            var candidato = Path.Combine(pasta, dllNome);
            Escrever($"[busca] {candidato} -> {Descrever(candidato)}");
            // The first folder holding a non-empty file wins. Zero-length files are skipped, and
            // Descrever logs them as empty.
            if (TemConteudo(candidato)) { dll = candidato; break; }
        }
        if (dll.Length == 0) throw new CameraException(CodigoComponenteAusente, $"Componente da camera ausente ({architecture}): {dllNome} nao esta em nenhuma das pastas ({string.Join(" | ", pastas)}). Rode este instalador novamente; se continuar, libere a pasta C:\\Program Files\\OblaVo e a pasta C:\\ProgramData\\OblaVo no antivirus.");

        var probe = string.Empty;
        foreach (var pasta in pastas)
        {
            var candidato = Path.Combine(pasta, probeNome);
            if (TemConteudo(candidato)) { probe = candidato; break; }
        }
        // A missing probe is fatal only for verify. Install logs a warning and skips the check,
        // and uninstall never uses the probe.
        if (probe.Length == 0 && action == "verify") throw new CameraException(CodigoFalhaNaVerificacao, $"Nao foi possivel verificar a camera {architecture}: {probeNome} nao esta em nenhuma das pastas ({string.Join(" | ", pastas)}).");
        if (probe.Length == 0) Escrever($"[aviso] {probeNome} nao encontrado - a camera sera registrada e a verificacao de recebimento de video sera pulada nesta chamada.");

        Escrever($"[{architecture}] componente: {dll} ({Descrever(dll)})");
        if (action != "verify")
        {
            // On 64-bit Windows the 32-bit regsvr32 lives in SysWOW64, so the x86 DLL is loaded by
            // a 32-bit host.
            var bitness = architecture == "x86" && Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32";
            var regsvr32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), bitness, "regsvr32.exe");
            var args = new List<string> { "/s" };
            if (action == "uninstall") args.Add("/u");
            // /n stops regsvr32 from calling DllRegisterServer, and /i:user calls DllInstall with
            // "user" instead.
            if (user) args.AddRange(["/n", "/i:user"]);
            args.Add(dll);
            try
            {
                Run(regsvr32, args);
                Escrever($"[{architecture}] registro no Windows concluido.");
            }
            catch (Exception fault)
            {
                // A timeout or a nonzero regsvr32 exit both surface as code 11, with the cause
                // kept as the inner exception.
                throw new CameraException(CodigoFalhaNoRegistro, $"Nao foi possivel registrar a camera {architecture}: {fault.Message} (feche os programas de reuniao e, se continuar, libere a pasta C:\\Program Files\\OblaVo no antivirus).", fault);
            }
            if (!user)
            {
                // Passing false to DeleteSubKeyTree means absent keys are ignored rather than
                // throwing.
                using var local = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, architecture == "x64" ? RegistryView.Registry64 : RegistryView.Registry32);
                local.DeleteSubKeyTree(DeviceKey, false);
                local.DeleteSubKeyTree(ClassKey, false);
            }
        }

        // Verification follows registration, so an install is only confirmed once the probe exits
        // with 0.
        if (action != "uninstall" && probe.Length > 0)
        {
            try
            {
                Run(probe);
                Escrever($"[{architecture}] verificacao concluida com recebimento de video.");
            }
            catch (Exception fault)
            {
                throw new CameraException(CodigoFalhaNaVerificacao, $"A camera {architecture} foi registrada, mas nao respondeu a verificacao: {fault.Message} (isso costuma acontecer quando outro programa esta usando a camera - feche Zoom, Teams, navegador com video, gravador de tela e tente novamente).", fault);
            }
        }
    }

    private static bool TemConteudo(string caminho)
    {
        var ficheiro = new FileInfo(caminho);
        return ficheiro.Exists && ficheiro.Length > 0;
    }

    /// <summary>
    /// Order of search: root\VirtualCamera, root, base\VirtualCamera, base,
    /// CommonApplicationData\OblaVo\VirtualCamera, then the base folder's parent\VirtualCamera.
    /// Root entries exist only when --root is given.
    /// </summary>
    private static IEnumerable<string> PastasCandidatas()
    {
        var candidatos = new List<string>();
        var raiz = LerValorDoArgumento(Environment.GetCommandLineArgs(), "--root");
        if (!string.IsNullOrWhiteSpace(raiz))
        {
            candidatos.Add(Path.Combine(raiz, "VirtualCamera"));
            candidatos.Add(raiz);
        }
        candidatos.Add(Path.Combine(AppContext.BaseDirectory, "VirtualCamera"));
        candidatos.Add(AppContext.BaseDirectory);
        var protegida = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaVo", "VirtualCamera");
        candidatos.Add(protegida);
        var pastaPai = new DirectoryInfo(AppContext.BaseDirectory).Parent;
        if (pastaPai is not null) candidatos.Add(Path.Combine(pastaPai.FullName, "VirtualCamera"));
        // Case-insensitive Distinct keeps the first occurrence, so an earlier folder still takes
        // priority.
        return candidatos.Where(static pasta => !string.IsNullOrWhiteSpace(pasta)).Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static string Descrever(string caminho)
    {
        var ficheiro = new FileInfo(caminho);
        if (!ficheiro.Exists) return "nao existe";
        return $"{ficheiro.Length} bytes{(ficheiro.Length == 0 ? " (vazio - antivirus?)" : string.Empty)}";
    }

    private static void Run(string executable, IEnumerable<string>? arguments = null)
    {
        var startInfo = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments ?? []) startInfo.ArgumentList.Add(argument);
        // A null result from Process.Start becomes an InvalidOperationException, which callers
        // wrap in a CameraException.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Nao foi possivel verificar a camera.");
        // Both pipes start draining before the wait, so a child that fills an output buffer cannot
        // stall until the timeout.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(TimeSpan.FromSeconds(TempoLimiteSegundos)))
        {
            // Kill(true) also ends any child processes of the step.
            process.Kill(true);
            throw new TimeoutException($"a etapa nao respondeu em {TempoLimiteSegundos.ToString(CultureInfo.InvariantCulture)} segundos.");
        }
        Task.WaitAll(output, error);
        Console.Write(output.Result);
        // Only stdout is echoed to the console and not to the log. On a nonzero exit, the trimmed
        // stderr goes into the exception message.
        if (process.ExitCode != 0) throw new InvalidOperationException($"falha em {Path.GetFileName(executable)} (codigo {process.ExitCode.ToString(CultureInfo.InvariantCulture)}): {error.Result.Trim()}");
    }

    private static string LerValorDoArgumento(string[] args, string nome)
    {
        // Stops one short of the end, so a trailing "--log" with no value yields an empty string.
        // The first match wins.
        for (var indice = 0; indice < args.Length - 1; indice++)
            if (string.Equals(args[indice], nome, StringComparison.OrdinalIgnoreCase)) return args[indice + 1];
        return string.Empty;
    }

    private static void Escrever(string mensagem)
    {
        Console.WriteLine(mensagem);
        // With no --log value, messages go only to the console.
        if (string.IsNullOrWhiteSpace(_log)) return;
        try
        {
            var pasta = Path.GetDirectoryName(_log);
            if (!string.IsNullOrWhiteSpace(pasta)) Directory.CreateDirectory(pasta);
            // The timestamp prefix is written only to the file, not to the console.
            File.AppendAllText(_log, DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + mensagem + Environment.NewLine);
        }
        catch (Exception)
        {
        }
    }

    private static string _log = string.Empty;

    /// <summary>
    /// Carries the exit code that Main returns for this failure.
    /// </summary>
    private sealed class CameraException : Exception
    {
        public CameraException(int codigo, string mensagem, Exception? interna = null) : base(mensagem, interna)
        {
            Codigo = codigo;
        }

        public int Codigo { get; }
    }
}
