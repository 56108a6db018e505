/*
 * Writes an embedded PowerShell updater script next to a downloaded installer, starts Windows
 * PowerShell on it without a console window, and returns without waiting for it. Iniciar chooses
 * the folder, writes the text of ScriptDoAtualizador there, builds the command line with
 * MontarArgumentos (which wraps each path through EntreAspas), and locates powershell.exe with
 * ResolvePowerShellPath. From then on the script does the work: it shows an optional progress
 * window and stops the application's processes. It then launches the installer elevated, retrying
 * once without elevation, and waits for the application to come back. If the installer cannot
 * start, it reopens the current version and reports the reason. NomeDoScript is the only link
 * between the writer and CaminhoDoScript, so both resolve to the same file when given the
 * installer's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Stateless helper: every call recomputes paths and arguments, and the script file is simply
/// overwritten on each launch.
/// </summary>
internal static class UpdateInstallerLauncher
{
    /// <summary>
    /// Fire-and-forget launch. The method returns as soon as PowerShell starts, and nothing reports
    /// whether the script or installer later succeeds. The script first waits up to 300 s (its
    /// EsperaMaximaSegundos default) for the application's processes to close on their own, and
    /// then force-stops whatever remains. Setting mostrarJanela to false adds -SemJanela, so the
    /// script runs without its progress window. File system errors from creating the folder or
    /// writing the script propagate to the caller before any process starts.
    /// </summary>
    public static void Iniciar(
        string installerPath,
        bool silentInstall,
        string applicationPath,
        string workingDirectory,
        bool mostrarJanela = true)
    {
        // GetDirectoryName returns an empty string for a bare file name and null for a root path.
        // For example, "setup.exe" gives "", so the script then goes into workingDirectory.
        var installerDirectory = Path.GetDirectoryName(installerPath);
        if (string.IsNullOrWhiteSpace(installerDirectory))
        {
            installerDirectory = workingDirectory;
        }

        // CreateDirectory is a no-op when the folder already exists. It is still needed because
        // WriteAllText below fails on a missing folder.
        Directory.CreateDirectory(installerDirectory);
        // The script sits beside the installer on purpose. Inside the script, $PSScriptRoot
        // resolves to this folder, which is where its second copy of atualizador-log.txt and its
        // failure notes are written.
        var scriptPath = Path.Combine(installerDirectory, NomeDoScript);
        // The byte order mark is needed because Windows PowerShell 5.1 reads a BOM-less script in
        // the system ANSI code page. The script text contains accented characters in its comments,
        // which would be misread without it.
        File.WriteAllText(scriptPath, ScriptDoAtualizador, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

        // The installer path is passed as given, even when the script itself went to
        // workingDirectory. The script's version label and its Explorer "/select" fallback both
        // use that path.
        var argumentos = MontarArgumentos(scriptPath, installerPath, silentInstall, applicationPath, workingDirectory, mostrarJanela);
        // -WindowStyle Hidden together with CreateNoWindow keeps PowerShell's console from ever
        // appearing. The only visible UI is the Windows Forms window, prompt and message box that
        // the script opens itself. The returned Process is not kept or awaited.
        Process.Start(new ProcessStartInfo
        {
            FileName = ResolvePowerShellPath(),
            Arguments = argumentos.ToString(),
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = workingDirectory
        });
    }

    /// <summary>
    /// The same constant is used by the writer in Iniciar and by CaminhoDoScript. Renaming it
    /// changes both paths together.
    /// </summary>
    public const string NomeDoScript = "oblavo-atualizador.ps1";

    /// <summary>
    /// Mirrors Iniciar's path choice only when it is given the installer's folder. When Iniciar
    /// fell back to workingDirectory, the script lives there instead.
    /// </summary>
    public static string CaminhoDoScript(string pastaDeUpdates)
    {
        return Path.Combine(pastaDeUpdates, NomeDoScript);
    }

    /// <summary>
    /// Builds a single command-line string. Everything after "-File &lt;script&gt;" is bound by
    /// name to the script's param block, so the switch names here must match InstallerPath,
    /// AplicativoPath, PastaDeTrabalho, Silencioso and SemJanela exactly. Parameters not passed,
    /// such as SemElevacao, EsperaMaximaSegundos and EsperaPeloAplicativoSegundos, keep the
    /// script's defaults (off, 300 and 30).
    /// </summary>
    internal static string MontarArgumentos(
        string scriptPath,
        string installerPath,
        bool silentInstall,
        string applicationPath,
        string workingDirectory,
        bool mostrarJanela)
    {
        var argumentos = new StringBuilder()
            .Append("-NoProfile -ExecutionPolicy Bypass -Sta -WindowStyle Hidden -File ")
            .Append(EntreAspas(scriptPath))
            .Append(" -InstallerPath ")
            .Append(EntreAspas(installerPath))
            .Append(" -AplicativoPath ")
            .Append(EntreAspas(applicationPath))
            .Append(" -PastaDeTrabalho ")
            .Append(EntreAspas(workingDirectory));

        // With -Silencioso the script passes '/S' to the installer. Without it the installer is
        // started with no argument list and shows its own screens.
        if (silentInstall)
        {
            argumentos.Append(" -Silencioso");
        }

        // With -SemJanela the script never creates the form. Its progress helpers then return
        // early, and the waits still run through Pausa. With the window, the install loop adds 1%
        // every 500 ms up to 90%, then 1% every sixth loop (one step every 3 s), stopping at 97%
        // until the end.
        if (!mostrarJanela)
        {
            argumentos.Append(" -SemJanela");
        }

        // The flags come after the named values and are PowerShell switches, so their order among
        // themselves does not matter.
        return argumentos.ToString();
    }

    /// <summary>
    /// Quotes one argument for the Windows command-line parser. Embedded double quotes are replaced
    /// with single quotes, since an escaped quote could end the value early; null becomes "".
    /// Trailing backslashes are doubled so the closing quote stays a quote. For example, C:\Upd\
    /// has one trailing backslash, giving "C:\Upd\\", which the parser reads back as C:\Upd\.
    /// </summary>
    private static string EntreAspas(string valor)
    {
        var texto = (valor ?? string.Empty).Replace("\"", "'", StringComparison.Ordinal);
        // The length difference before and after trimming counts only the run of backslashes at
        // the very end. For "a\b\\" that is 2, while the inner backslash is left untouched.
        var barrasFinais = texto.Length - texto.TrimEnd('\\').Length;
        // Backslashes not followed by a quote are taken literally by the parser. That is why only
        // the trailing run needs doubling.
        return "\"" + texto + new string('\\', barrasFinais) + "\"";
    }

    private static string ResolvePowerShellPath()
    {
        // SystemDirectory is the System32 folder, where Windows
        // PowerShell 5.1 lives. The full path avoids resolving a different powershell.exe through
        // PATH. The bare name is the last fallback.
        var systemDirectory = Environment.SystemDirectory;
        if (!string.IsNullOrWhiteSpace(systemDirectory))
        {
            // This joins the System32 folder with the fixed WindowsPowerShell\v1.0 subpath where
            // powershell.exe is installed.
            var powerShellPath = Path.Combine(systemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");
            if (File.Exists(powerShellPath))
            {
                return powerShellPath;
            }
        }

        // With UseShellExecute false, the bare name is resolved through the normal executable
        // search. If none is found, Process.Start throws back into Iniciar after the script has
        // already been written.
        return "powershell.exe";
    }

    /// <summary>
    /// The script runs in this order. It shows the progress window unless -SemJanela is set, and
    /// takes the version label from the first x.y.z in the installer's file name. It waits for the
    /// listed processes, then force-stops them and any process running from the application's
    /// folder, sparing itself, its parent and processes named with the setup prefix. It hides the
    /// topmost window so the Windows permission prompt is visible, then starts the installer with
    /// RunAs and retries once without it. Finally it polls every 500 ms, up to 600 s, for the
    /// application to reappear, opening it itself if the installer exits and the application hasn't
    /// reappeared within EsperaPeloAplicativoSegundos. It exits 0 when the installer started and 1
    /// otherwise.
    /// </summary>
    public static string ScriptDoAtualizador =>
        "param(\n" +
        "    [Parameter(Mandatory = $true)][string]$InstallerPath,\n" +
        "    [string]$AplicativoPath = '',\n" +
        "    [string]$PastaDeTrabalho = '',\n" +
        "    [switch]$Silencioso,\n" +
        "    [switch]$SemElevacao,\n" +
        "    [switch]$SemJanela,\n" +
        "    [int]$EsperaMaximaSegundos = 300,\n" +
        "    [int]$EsperaPeloAplicativoSegundos = 30\n" +
        ")\n" +
        "\n" +
        "$ErrorActionPreference = 'SilentlyContinue'\n" +
        "\n" +
        "# Log em pasta SEMPRE gravavel (a pasta do instalador fica em Program Files e, sem permissao de\n" +
        "# administrador, o cliente nao conseguia escrever o motivo da falha - era o que deixava o suporte\n" +
        "# sem pista quando a atualizacao nao andava).\n" +
        "$script:logPath = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'OblaVo\\atualizador-log.txt'\n" +
        "function Escrever-Log([string]$texto) {\n" +
        "    $linha = ('{0:yyyy-MM-dd HH:mm:ss} {1}' -f (Get-Date), $texto)\n" +
        "    foreach ($destino in @($script:logPath, (Join-Path $PSScriptRoot 'atualizador-log.txt'))) {\n" +
        "        try {\n" +
        "            $pasta = Split-Path -Parent $destino\n" +
        "            if ($pasta -and -not (Test-Path -LiteralPath $pasta)) { New-Item -ItemType Directory -Force -Path $pasta | Out-Null }\n" +
        "            Add-Content -LiteralPath $destino -Value $linha -Encoding UTF8\n" +
        "        } catch { }\n" +
        "    }\n" +
        "    Write-Output $linha\n" +
        "}\n" +
        "\n" +
        "function Abrir-Aplicativo {\n" +
        "    if ($AplicativoPath -and (Test-Path -LiteralPath $AplicativoPath)) {\n" +
        "        Start-Process -FilePath 'explorer.exe' -ArgumentList ('\"' + $AplicativoPath + '\"')\n" +
        "    }\n" +
        "}\n" +
        "\n" +
        "# Espera mantendo a janela viva: sem bombear as mensagens do Windows a barra nao anda e a janela\n" +
        "# fica com cara de travada.\n" +
        "function Pausa([int]$milissegundos) {\n" +
        "    $fim = (Get-Date).AddMilliseconds($milissegundos)\n" +
        "    while ((Get-Date) -lt $fim) {\n" +
        "        if ($script:form) {\n" +
        "            try { [System.Windows.Forms.Application]::DoEvents() } catch { }\n" +
        "        }\n" +
        "\n" +
        "        Start-Sleep -Milliseconds 40\n" +
        "    }\n" +
        "}\n" +
        "\n" +
        "# Texto da etapa atual (\"Fechando o OblaVo\", \"Instalando a versao nova\"...). Sem isso, a barra\n" +
        "# parada em uma porcentagem parecia travamento (relato do cliente, 22/09/2026).\n" +
        "function Definir-Etapa([string]$texto) {\n" +
        "    if (-not $script:etapa) { return }\n" +
        "    $script:etapa.Text = $texto\n" +
        "    try { [System.Windows.Forms.Application]::DoEvents() } catch { }\n" +
        "}\n" +
        "\n" +
        "# A barra e DETERMINADA: avanca de 1 em 1 ate o alvo, bombeando as mensagens do Windows para o\n" +
        "# cliente ver o progresso andando. A barra \"marquee\" (a que ficava rodando sozinha) nao anima sem\n" +
        "# os estilos visuais do Windows e aparecia VAZIA - era o que o cliente relatou.\n" +
        "function Avancar-Barra([int]$alvo, [int]$intervalo = 45) {\n" +
        "    if (-not $script:barra) { return }\n" +
        "    if ($alvo -gt $script:barra.Maximum) { $alvo = $script:barra.Maximum }\n" +
        "    while ($script:barra.Value -lt $alvo) {\n" +
        "        $script:barra.Value = [Math]::Min($alvo, $script:barra.Value + 1)\n" +
        "        try { [System.Windows.Forms.Application]::DoEvents() } catch { }\n" +
        "        Start-Sleep -Milliseconds $intervalo\n" +
        "    }\n" +
        "}\n" +
        "\n" +
        "function Esperar-ProgramasFecharem {\n" +
        "    $nomes = @('OblaVo', 'OblaVo.CaptureHost', 'OblaVo.VirtualCamera.Setup', 'oblavo-whatsapp-engine')\n" +
        "    $limite = (Get-Date).AddSeconds($EsperaMaximaSegundos)\n" +
        "    while ((Get-Date) -lt $limite) {\n" +
        "        $vivos = Get-Process -Name $nomes -ErrorAction SilentlyContinue\n" +
        "        if (-not $vivos) { return }\n" +
        "        if ($script:barra -and $script:barra.Value -lt 25) {\n" +
        "            $script:barra.Value = $script:barra.Value + 1\n" +
        "            try { [System.Windows.Forms.Application]::DoEvents() } catch { }\n" +
        "        }\n" +
        "        Pausa 250\n" +
        "    }\n" +
        "\n" +
        "    # 07/10/2026: quando algum processo do OblaVo nao fechava (janela de confirmacao aberta, previa\n" +
        "    # da camera, host travado), o instalador seguia com os arquivos EM USO: no modo silencioso ele\n" +
        "    # trocava para as telas normais e mostrava uma pergunta que o cliente nao via - a atualizacao\n" +
        "    # simplesmente nao acontecia e o programa voltava na versao antiga. Agora encerramos o que sobrou\n" +
        "    # do NOSSO proprio aplicativo antes de abrir o instalador.\n" +
        "    $restantes = Get-Process -Name $nomes -ErrorAction SilentlyContinue\n" +
        "    if ($restantes) {\n" +
        "        Escrever-Log ('Encerrando processos do OblaVo que nao fecharam sozinhos: ' + (($restantes | ForEach-Object { $_.ProcessName + '(' + $_.Id + ')' }) -join ', '))\n" +
        "        $restantes | Stop-Process -Force -ErrorAction SilentlyContinue\n" +
        "        Pausa 1500\n" +
        "    }\n" +
        "\n" +
        "    # 08/10/2026 - alem dos nomes conhecidos: encerra QUALQUER programa do OblaVo que esteja rodando\n" +
        "    # da pasta do aplicativo (host antigo, ffmpeg da gravacao, atualizador...). Era isso que segurava\n" +
        "    # OblaVo.exe/OblaVo.dll e fazia a atualizacao falhar com \"nao foi possivel copiar todos os\n" +
        "    # arquivos do OblaVo\" quando o cliente estava com o programa aberto.\n" +
        "    try {\n" +
        "        $pastaApp = ''\n" +
        "        if ($AplicativoPath) { $pastaApp = [IO.Path]::GetFullPath((Split-Path -Parent $AplicativoPath)).TrimEnd('\\') }\n" +
        "        if ($pastaApp) {\n" +
        "            $eu = $PID\n" +
        "            $pai = 0\n" +
        "            try { $pai = (Get-CimInstance Win32_Process -Filter ('ProcessId = ' + $eu)).ParentProcessId } catch { }\n" +
        "            foreach ($processo in (Get-Process -ErrorAction SilentlyContinue)) {\n" +
        "                if ($processo.Id -eq $eu -or $processo.Id -eq $pai) { continue }\n" +
        "                if ($processo.ProcessName -like 'OblaVo-Setup*') { continue }\n" +
        "                $caminhoProcesso = $null\n" +
        "                try { $caminhoProcesso = $processo.Path } catch { }\n" +
        "                if (-not $caminhoProcesso) { continue }\n" +
        "                if (-not $caminhoProcesso.StartsWith($pastaApp + '\\', [StringComparison]::OrdinalIgnoreCase)) { continue }\n" +
        "                Escrever-Log ('Encerrando ' + $processo.ProcessName + '(' + $processo.Id + ') da pasta do aplicativo')\n" +
        "                try { Stop-Process -Id $processo.Id -Force -ErrorAction SilentlyContinue } catch { }\n" +
        "            }\n" +
        "\n" +
        "            Pausa 1500\n" +
        "        }\n" +
        "    } catch { }\n" +
        "}\n" +
        "\n" +
        "function Nova-JanelaDeProgresso {\n" +
        "    # Sem os estilos visuais do Windows a barra de progresso nao desenha o preenchimento.\n" +
        "    try { [System.Windows.Forms.Application]::EnableVisualStyles() } catch { }\n" +
        "    Add-Type -AssemblyName System.Windows.Forms\n" +
        "    Add-Type -AssemblyName System.Drawing\n" +
        "\n" +
        "    $form = New-Object System.Windows.Forms.Form\n" +
        "    $form.Text = 'OblaVo - atualizando'\n" +
        "    $form.ClientSize = New-Object System.Drawing.Size(430, 156)\n" +
        "    $form.StartPosition = 'CenterScreen'\n" +
        "    $form.FormBorderStyle = 'FixedDialog'\n" +
        "    $form.MaximizeBox = $false\n" +
        "    $form.MinimizeBox = $false\n" +
        "    $form.ControlBox = $false\n" +
        "    $form.TopMost = $true\n" +
        "    $form.ShowInTaskbar = $true\n" +
        "\n" +
        "    $titulo = New-Object System.Windows.Forms.Label\n" +
        "    $titulo.Text = 'Atualizando o OblaVo'\n" +
        "    $titulo.Font = New-Object System.Drawing.Font('Segoe UI', 12, [System.Drawing.FontStyle]::Bold)\n" +
        "    $titulo.Location = New-Object System.Drawing.Point(20, 18)\n" +
        "    $titulo.Size = New-Object System.Drawing.Size(390, 26)\n" +
        "    $form.Controls.Add($titulo) | Out-Null\n" +
        "\n" +
        "    $texto = New-Object System.Windows.Forms.Label\n" +
        "    $texto.Text = 'Aguarde: o programa vai fechar e abrir de novo sozinho. Nao desligue o computador.'\n" +
        "    $texto.Location = New-Object System.Drawing.Point(20, 48)\n" +
        "    $texto.Size = New-Object System.Drawing.Size(390, 34)\n" +
        "    $form.Controls.Add($texto) | Out-Null\n" +
        "\n" +
        "    $barra = New-Object System.Windows.Forms.ProgressBar\n" +
        "    $barra.Location = New-Object System.Drawing.Point(20, 92)\n" +
        "    $barra.Size = New-Object System.Drawing.Size(390, 18)\n" +
        "    $barra.Style = [System.Windows.Forms.ProgressBarStyle]::Continuous\n" +
        "    $barra.Minimum = 0\n" +
        "    $barra.Maximum = 100\n" +
        "    $barra.Value = 2\n" +
        "    $form.Controls.Add($barra) | Out-Null\n" +
        "\n" +
        "    $etapa = New-Object System.Windows.Forms.Label\n" +
        "    $etapa.Text = 'Preparando a atualizacao...'\n" +
        "    $etapa.Font = New-Object System.Drawing.Font('Segoe UI', 9)\n" +
        "    $etapa.ForeColor = [System.Drawing.Color]::FromArgb(70, 80, 95)\n" +
        "    $etapa.Location = New-Object System.Drawing.Point(20, 116)\n" +
        "    $etapa.Size = New-Object System.Drawing.Size(390, 22)\n" +
        "    $form.Controls.Add($etapa) | Out-Null\n" +
        "\n" +
        "    $script:form = $form\n" +
        "    $script:barra = $barra\n" +
        "    $script:etapa = $etapa\n" +
        "\n" +
        "    $form.Show()\n" +
        "    $form.Activate()\n" +
        "    [System.Windows.Forms.Application]::DoEvents()\n" +
        "    return $form\n" +
        "}\n" +
        "\n" +
        "$form = $null\n" +
        "if (-not $SemJanela) {\n" +
        "    $form = Nova-JanelaDeProgresso\n" +
        "}\n" +
        "\n" +
        "# Versao que esta sendo instalada, lida do nome do instalador (OblaVo-Setup-2.0.251.exe).\n" +
        "$versaoNova = ''\n" +
        "try {\n" +
        "    $achado = [regex]::Match((Split-Path -Path $InstallerPath -Leaf), '\\d+\\.\\d+\\.\\d+')\n" +
        "    if ($achado.Success) { $versaoNova = $achado.Value }\n" +
        "} catch { }\n" +
        "$sufixoVersao = if ($versaoNova) { ' ' + $versaoNova } else { '' }\n" +
        "\n" +
        "Avancar-Barra 6 -intervalo 30\n" +
        "Definir-Etapa ('Fechando o OblaVo' + $sufixoVersao + '...')\n" +
        "Esperar-ProgramasFecharem\n" +
        "Pausa 2000\n" +
        "Avancar-Barra 28 -intervalo 30\n" +
        "Definir-Etapa 'Abrindo o instalador da versao nova...'\n" +
        "\n" +
        "$argumentos = @()\n" +
        "if ($Silencioso) { $argumentos += '/S' }\n" +
        "\n" +
        "$iniciou = $false\n" +
        "$motivo = ''\n" +
        "try {\n" +
        "    # A janela de progresso e TopMost: se ficar na frente ela ESCONDE o pedido de permissao do\n" +
        "    # Windows e as telas do instalador. Escondemos antes de abrir o instalador e mostramos depois.\n" +
        "    Definir-Etapa 'Aguardando a permissao do Windows (clique em SIM)...'\n" +
        "    if ($script:form) { $script:form.Hide() }\n" +
        "    Pausa 150\n" +
        "\n" +
        "    # A lista de argumentos só entra quando existe: com lista vazia o Start-Process recusa a chamada.\n" +
        "    $parametros = @{ FilePath = $InstallerPath; PassThru = $true }\n" +
        "    if ($argumentos.Count -gt 0) {\n" +
        "        $parametros['ArgumentList'] = $argumentos\n" +
        "    }\n" +
        "\n" +
        "    if (-not $SemElevacao) {\n" +
        "        $parametros['Verb'] = 'RunAs'\n" +
        "    }\n" +
        "\n" +
        "    $processo = Start-Process @parametros\n" +
        "    $iniciou = $null -ne $processo\n" +
        "}\n" +
        "catch {\n" +
        "    $iniciou = $false\n" +
        "    $motivo = $_.Exception.Message\n" +
        "}\n" +
        "\n" +
        "if (-not $iniciou -and -not $SemElevacao) {\n" +
        "    # Conta sem permissao de administrador, politica do Windows ou prompt recusado: tenta UMA vez sem\n" +
        "    # elevacao - o Windows mostra o pedido de permissao sozinho, porque o instalador pede administrador\n" +
        "    # no proprio manifesto. Antes disso, a atualizacao simplesmente nao acontecia e o cliente nao sabia\n" +
        "    # por que (relato de 06/10/2026).\n" +
        "    Escrever-Log ('Nao consegui abrir o instalador com permissao de administrador: ' + $motivo + '. Tentando abrir o instalador direto.')\n" +
        "    try {\n" +
        "        $direto = @{ FilePath = $InstallerPath; PassThru = $true }\n" +
        "        if ($argumentos.Count -gt 0) { $direto['ArgumentList'] = $argumentos }\n" +
        "        $processo = Start-Process @direto\n" +
        "        $iniciou = $null -ne $processo\n" +
        "        if ($iniciou) { $motivo = '' }\n" +
        "    }\n" +
        "    catch {\n" +
        "        $motivo = $_.Exception.Message\n" +
        "    }\n" +
        "}\n" +
        "\n" +
        "if ($iniciou -and $script:form) { $script:form.Show(); $script:form.Activate() }\n" +
        "\n" +
        "if ($iniciou) {\n" +
        "    # A janela fica aberta enquanto o instalador trabalha e fecha quando o OblaVo reabre.\n" +
        "    $limite = (Get-Date).AddSeconds(600)\n" +
        "    $saiuEm = $null\n" +
        "    Definir-Etapa ('Instalando a versao nova' + $sufixoVersao + '...')\n" +
        "    $voltas = 0\n" +
        "    while ((Get-Date) -lt $limite) {\n" +
        "        if (Get-Process -Name 'OblaVo' -ErrorAction SilentlyContinue) { break }\n" +
        "        if ($processo.HasExited) {\n" +
        "            if (-not $saiuEm) {\n" +
        "                $saiuEm = Get-Date\n" +
        "                Definir-Etapa 'Abrindo o programa atualizado...'\n" +
        "            }\n" +
        "            elseif (((Get-Date) - $saiuEm).TotalSeconds -gt $EsperaPeloAplicativoSegundos) {\n" +
        "                # O instalador terminou e o OblaVo não reabriu: abre para ninguém ficar sem o programa.\n" +
        "                Abrir-Aplicativo\n" +
        "                break\n" +
        "            }\n" +
        "        }\n" +
        "\n" +
        "        # Progresso visivel: anda rapido ate 90% e depois devagar ate 97% (nos ultimos segundos a\n" +
        "        # barra praticamente para, como em qualquer instalador).\n" +
        "        if ($script:barra) {\n" +
        "            $voltas++\n" +
        "            if ($script:barra.Value -lt 90) {\n" +
        "                $script:barra.Value = $script:barra.Value + 1\n" +
        "            }\n" +
        "            elseif ($voltas % 6 -eq 0 -and $script:barra.Value -lt 97) {\n" +
        "                $script:barra.Value = $script:barra.Value + 1\n" +
        "            }\n" +
        "        }\n" +
        "\n" +
        "        Pausa 500\n" +
        "    }\n" +
        "\n" +
        "    Avancar-Barra 100 -intervalo 25\n" +
        "    Definir-Etapa 'Pronto! O OblaVo ja esta atualizado.'\n" +
        "    Pausa 800\n" +
        "    if ($form) { $form.Close() }\n" +
        "    exit 0\n" +
        "}\n" +
        "\n" +
        "Definir-Etapa 'Nao foi possivel atualizar agora. Abrindo o OblaVo...'\n" +
        "Avancar-Barra 100 -intervalo 25\n" +
        "if ($form) { $form.Close() }\n" +
        "# Sem permissao do Windows (ou instalador ausente): reabre o OblaVo na versao atual.\n" +
        "Abrir-Aplicativo\n" +
        "if ($motivo) {\n" +
        "    # Aviso VISIVEL (antes so existia o log, em pasta que o cliente nao podia gravar): diz o motivo e\n" +
        "    # leva direto ao instalador, para o cliente executar como administrador sem procurar o arquivo.\n" +
        "    Escrever-Log ('Falha ao iniciar o instalador: ' + $motivo)\n" +
        "    try {\n" +
        "        Add-Type -AssemblyName System.Windows.Forms\n" +
        "        $texto = 'Nao foi possivel iniciar o instalador da atualizacao.'\n" +
        "        $texto += [Environment]::NewLine + [Environment]::NewLine + 'Motivo: ' + $motivo\n" +
        "        $texto += [Environment]::NewLine + [Environment]::NewLine + 'Clique em OK para abrir a pasta do instalador e execute o arquivo com o botao direito -> Executar como administrador.'\n" +
        "        $resposta = [System.Windows.Forms.MessageBox]::Show($texto, 'OblaVo - atualizacao', [System.Windows.Forms.MessageBoxButtons]::OKCancel, [System.Windows.Forms.MessageBoxIcon]::Warning)\n" +
        "        if ($resposta -eq [System.Windows.Forms.DialogResult]::OK) {\n" +
        "            Start-Process -FilePath 'explorer.exe' -ArgumentList ('/select,\"' + $InstallerPath + '\"')\n" +
        "        }\n" +
        "    }\n" +
        "    catch { }\n" +
        "}\n" +
        "if ($motivo) {\n" +
        "    # 23/09/2026: registra a falha num arquivo ao lado do instalador (a janela do atualizador e oculta,\n" +
        "    # entao sem este log o suporte nao tinha como saber onde parou). O aviso tambem lembra o cliente de\n" +
        "    # executar o instalador COMO ADMINISTRADOR.\n" +
        "    $textoLog = ('{0:yyyy-MM-dd HH:mm:ss} Nao foi possivel abrir o instalador: {1}' -f (Get-Date), $motivo)\n" +
        "    Write-Output $textoLog\n" +
        "    Write-Output 'Se o Windows nao mostrou o pedido de permissao, feche o OblaVo e execute o instalador COMO ADMINISTRADOR.'\n" +
        "    try {\n" +
        "        Add-Content -LiteralPath (Join-Path $PSScriptRoot 'atualizador-log.txt') -Value $textoLog -Encoding UTF8\n" +
        "        Add-Content -LiteralPath (Join-Path $PSScriptRoot 'atualizador-log.txt') -Value 'Dica: feche o OblaVo e execute o instalador como administrador (botao direito -> Executar como administrador).' -Encoding UTF8\n" +
        "    } catch { }\n" +
        "}\n" +
        "exit 1";
}
