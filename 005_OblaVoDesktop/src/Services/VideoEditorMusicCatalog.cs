/*
 * Builds the fixed list of background music tracks that the video editor offers, each pointing at
 * an MP3 under an Assets/Music folder beside the application. It also lets callers check whether a
 * given track's file is actually present. The constructor resolves the base folder once and puts
 * three bundled piano pieces, which share one attribution text, first. It then appends the
 * licensed tracks built by the private factory, so every path sits under the same folder. Tracks
 * never changes after construction, and no file is touched while it is built. Availability is
 * checked only on demand through the static method, so a track whose file is missing still appears
 * in the list.
 */
using OblaVo.Desktop.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace OblaVo.Desktop.Services;

/// <summary>
/// Tracks is assigned only in the constructor and Credits is a fixed text, so an instance's
/// observable state never changes after it is created.
/// </summary>
public sealed class VideoEditorMusicCatalog
{
    /// <summary>
    /// Shared attribution for the three bundled tracks created in the constructor. Because it is a
    /// public const, its text is copied into any assembly that references it at compile time, so
    /// changing it also means rebuilding those callers.
    /// </summary>
    public const string OriginalAttribution =
        "Piano: Salamander Grand Piano V3, Alexander Holm, CC BY 3.0 (https://creativecommons.org/licenses/by/3.0/). " +
        "Fonte: https://github.com/sfzinstruments/SalamanderGrandPiano. Composição e mixagem: OblaVo.";

    /// <summary>
    /// Returns a new array on every call, with each file name joined onto the given directory. The
    /// fifth argument groups tracks under five labels: Piano, Acústicas alegres, Jazz e bossa,
    /// Rock, funk e pop, and Blues e boogie. Each entry carries its own multi-line attribution,
    /// split with \n, that ends with a note asking publishers to report cuts or mixing done in the
    /// editor. File names must match the MP3 names on disk exactly, because nothing here checks
    /// them.
    /// </summary>
    private static VideoEditorMusicTrack[] CreateLicensedTracks(string directory)
    {
        // This array's order is the order these tracks take after the three bundled ones in
        // Tracks. These 29 entries plus the three bundled ones give the 32 stated in Credits. The
        // numeric prefixes exist only in the file names and are not used to order or index
        // anything in this class.
        return
        [
            new("Fun in a Bottle", "Piano com movimento e ritmo saltitante.", 110.60245, Path.Combine(directory, "01 - Fun in a Bottle.mp3"), "Piano", "\"Fun in a Bottle\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1300047\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Plucky Daisy", "Piano leve e alegre, com toque retrô.", 170.688, Path.Combine(directory, "02 - Plucky Daisy.mp3"), "Piano", "\"Plucky Daisy\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100110\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Cheery Monday", "Piano, percussão e sinos em clima positivo.", 80.222063, Path.Combine(directory, "03 - Cheery Monday.mp3"), "Piano", "\"Cheery Monday\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1700065\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Luminous Rain", "Piano luminoso, com variação melódica.", 114.080756, Path.Combine(directory, "04 - Luminous Rain.mp3"), "Piano", "\"Luminous Rain\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100169\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Two Together", "Piano delicado e brilhante.", 116.662878, Path.Combine(directory, "05 - Two Together.mp3"), "Piano", "\"Two Together\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100031\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Winter Chimes", "Piano claro, com desenho repetido e leve.", 158.087938, Path.Combine(directory, "06 - Winter Chimes.mp3"), "Piano", "\"Winter Chimes\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100009\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Carefree", "Ukulele, marimba e percussão em clima alegre.", 205.139625, Path.Combine(directory, "07 - Carefree.mp3"), "Acústicas alegres", "\"Carefree\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1400037\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Life of Riley", "Ukulele e pequenos sinos, otimista e leve.", 235.363281, Path.Combine(directory, "08 - Life of Riley.mp3"), "Acústicas alegres", "\"Life of Riley\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1400054\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Daily Beetle", "Ukulele e marimba com ritmo constante.", 316.865344, Path.Combine(directory, "09 - Daily Beetle.mp3"), "Acústicas alegres", "\"Daily Beetle\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1500025\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Easy Lemon", "Instrumental discreto com guitarra e marimba.", 126.380425, Path.Combine(directory, "10 - Easy Lemon.mp3"), "Acústicas alegres", "\"Easy Lemon\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1200076\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Happy Alley", "Violão com energia e clima positivo.", 80.248178, Path.Combine(directory, "11 - Happy Alley.mp3"), "Acústicas alegres", "\"Happy Alley\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100482\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Groundwork", "Guitarra, piano e base rítmica regular; fonte em loop.", 169.482469, Path.Combine(directory, "12 - Groundwork.mp3"), "Acústicas alegres", "\"Groundwork\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1500072\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Backbay Lounge", "Piano e guitarra com balanço discreto.", 266.5535, Path.Combine(directory, "13 - Backbay Lounge.mp3"), "Jazz e bossa", "\"Backbay Lounge\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1700068\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("George Street Shuffle", "Jazz leve com vibrafone, piano e bateria.", 268.303675, Path.Combine(directory, "14 - George Street Shuffle.mp3"), "Jazz e bossa", "\"George Street Shuffle\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1300035\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Mining by Moonlight", "Piano elétrico e baixo com ritmo vivo.", 203.664, Path.Combine(directory, "15 - Mining by Moonlight.mp3"), "Jazz e bossa", "\"Mining by Moonlight\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1200089\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Airport Lounge", "Piano elétrico e vibrafone, arejado e discreto.", 307.6702, Path.Combine(directory, "16 - Airport Lounge.mp3"), "Jazz e bossa", "\"Airport Lounge\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100806\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Samba Isobel", "Piano, baixo e bateria em samba leve.", 250.174719, Path.Combine(directory, "17 - Samba Isobel.mp3"), "Jazz e bossa", "\"Samba Isobel\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1700071\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("BossaBossa", "Bossa instrumental com piano e guitarra.", 167.288188, Path.Combine(directory, "18 - BossaBossa.mp3"), "Jazz e bossa", "\"BossaBossa\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1600055\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Modern Jazz Samba", "Guitarra, piano e flauta com balanço latino.", 248.534333, Path.Combine(directory, "19 - Modern Jazz Samba.mp3"), "Jazz e bossa", "\"Modern Jazz Samba\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100153\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Feelin Good", "Guitarra e órgão em rock leve e positivo.", 225.410625, Path.Combine(directory, "21 - Feelin Good.mp3"), "Rock, funk e pop", "\"Feelin Good\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100475\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Motivator", "Rock de apresentação com pulso marcado.", 237.818775, Path.Combine(directory, "22 - Motivator.mp3"), "Rock, funk e pop", "\"Motivator\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100803\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Funky Chunk", "Funk com baixo, guitarra e metais.", 239.020438, Path.Combine(directory, "23 - Funky Chunk.mp3"), "Rock, funk e pop", "\"Funky Chunk\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1500054\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Protofunk", "Guitarra com efeito wah e base de baixo.", 182.386958, Path.Combine(directory, "24 - Protofunk.mp3"), "Rock, funk e pop", "\"Protofunk\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100103\nGuitarra: Dan Ritter.\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Wallpaper", "Sintetizadores e guitarra com groove regular.", 220.055525, Path.Combine(directory, "25 - Wallpaper.mp3"), "Rock, funk e pop", "\"Wallpaper\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100843\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Inspired", "Guitarra e sintetizadores com clima otimista.", 286.066969, Path.Combine(directory, "26 - Inspired.mp3"), "Rock, funk e pop", "\"Inspired\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1600022\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Boogie Party", "Piano e órgão em boogie/blues rápido.", 271.751850, Path.Combine(directory, "27 - Boogie Party.mp3"), "Blues e boogie", "\"Boogie Party\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN2200002\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Slow Burn", "Guitarra e órgão em rock/blues com três seções.", 228.780425, Path.Combine(directory, "28 - Slow Burn.mp3"), "Blues e boogie", "\"Slow Burn\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100609\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Nile's Blues", "Blues com balanço lento em seis tempos.", 153.469400, Path.Combine(directory, "29 - Nile's Blues.mp3"), "Blues e boogie", "\"Nile's Blues\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100610\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor."),
            new("Porch Blues", "Blues acústico com guitarra, gaita e piano.", 115.617959, Path.Combine(directory, "30 - Porch Blues.mp3"), "Blues e boogie", "\"Porch Blues\" — Kevin MacLeod (incompetech.com)\nLicensed under Creative Commons: By Attribution 4.0\nhttps://creativecommons.org/licenses/by/4.0/\nFonte: https://incompetech.com/music/royalty-free/index.html?isrc=USUAN1100108\nArquivo distribuído sem alterações. Ao publicar, informe também cortes, mixagem ou outras alterações realizadas no editor.")
        ];
    }

    /// <summary>
    /// applicationDirectory is optional, and when it is null the running application's base folder
    /// is used. Passing another folder, for example in tests, redirects every track path at once,
    /// because the bundled and licensed tracks are both built from the same musicDirectory.
    /// </summary>
    public VideoEditorMusicCatalog(string? applicationDirectory = null)
    {
        // GetFullPath turns a relative argument into an absolute one against the current working
        // directory. For example, "bin" with a working directory of C:\app becomes
        // C:\app\bin\Assets\Music. An empty or malformed argument throws here, at construction,
        // rather than later when a track is used.
        var musicDirectory = Path.Combine(
            Path.GetFullPath(applicationDirectory ?? AppContext.BaseDirectory),
            "Assets",
            "Music");
        // The spread appends the licensed array after the three bundled entries, so indices 0 to 2
        // always hold the bundled piano pieces. AsReadOnly wraps the array, so callers going
        // through Tracks can read entries but cannot replace them.
        Tracks = Array.AsReadOnly([
            new("Luz serena", "Melodia tranquila e delicada.", 84.5,
                Path.Combine(musicDirectory, "luz-serena.mp3"), "Piano OblaVo", OriginalAttribution),
            new("Entre instantes", "Um acompanhamento suave e acolhedor.", 91.772729,
                Path.Combine(musicDirectory, "entre-instantes.mp3"), "Piano OblaVo", OriginalAttribution),
            new("Horizonte suave", "Atmosfera leve para acompanhar suas imagens.", 80.289474,
                Path.Combine(musicDirectory, "horizonte-suave.mp3"), "Piano OblaVo", OriginalAttribution),
            .. CreateLicensedTracks(musicDirectory)
        ]);
    }

    /// <summary>
    /// Built once per instance, and every element's path shares the same Assets/Music base. No
    /// entry is filtered out because its file is missing, so callers that need only playable tracks
    /// must call IsTrackAvailable on each one.
    /// </summary>
    public IReadOnlyList<VideoEditorMusicTrack> Tracks { get; }

    /// <summary>
    /// The count is a literal rather than Tracks.Count. Adding or removing an entry, either in the
    /// constructor or in CreateLicensedTracks, means updating this text by hand to keep it in step.
    /// </summary>
    public string Credits => "32 trilhas incluídas. Ao publicar, copie os créditos das músicas utilizadas.";

    /// <summary>
    /// Static, so it can be called on any track without a catalog instance, including tracks that
    /// were not built by this class. It reports only whether the file exists and is non-empty, not
    /// whether it decodes as audio. It reads the disk on every call, so its result reflects files
    /// added or removed after construction.
    /// </summary>
    public static bool IsTrackAvailable(VideoEditorMusicTrack track)
    {
        // FileInfo's constructor and its properties can throw for null, malformed, too long,
        // unsupported or forbidden paths. Those cases are turned into false, so callers get a
        // plain yes or no instead of an exception.
        try
        {
            // A null FilePath raises ArgumentNullException, which derives from ArgumentException
            // and so lands in the catch below. A path with characters the platform rejects raises
            // ArgumentException or NotSupportedException, which are also caught.
            var file = new FileInfo(track.FilePath);
            // Exists is checked first because Length throws for a missing file, and the &&
            // short-circuit skips Length in that case. A zero-byte file returns false; for
            // example, an empty placeholder copied into Assets/Music counts as unavailable.
            return file.Exists && file.Length > 0;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException)
        {
            // Only the five exception types named in the filter reach this line. Any other
            // exception type is not caught here and still propagates to the caller.
            return false;
        }
    }
}
