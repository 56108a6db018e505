/*
 * Parses DICOM bytes from a seekable stream into a DicomFile. Read first looks for the 128-byte
 * preamble and DICM marker. When they are present, the group 0002 elements are parsed with a
 * little-endian reader, the transfer syntax UID is taken from them, and the rest of the file is
 * parsed in that syntax, with deflated data inflated into memory first. When they are absent, byte
 * order and VR style are guessed from the first element. ParseDataset and ParseSequence call each
 * other for nested items and share one ElementReader whose stream position is the whole parse
 * state, so each step either restores or advances that position. Limits on size, depth and counts
 * turn corrupt input into InvalidDataException.
 */
using System.Buffers.Binary;
using System.Text;

namespace OblaVo.Core.Dicom;

/// <summary>
/// Leitor de DICOM direto, sem ferramentas externas: o cabeçalho "DICM" fica
/// no começo, então não precisa varrer arquivos binários inteiros.
/// </summary>
public static partial class DicomFileReader
{
    /// <summary>Tamanho máximo aceito por arquivo (proteção contra cabeçalhos corrompidos).</summary>
    public const long MaxFileBytes = 2L * 1024 * 1024 * 1024;

    /// <summary>Limite de elementos por dataset (proteção contra laço infinito).</summary>
    public const int MaxElements = 500_000;

    /// <summary>
    /// Top level is depth 0, and each item level adds one. ParseDataset throws once depth exceeds
    /// 12.
    /// </summary>
    private const int MaxDepth = 12;
    /// <summary>
    /// ParseSequence checks this per sequence and throws once its item counter passes the limit.
    /// </summary>
    private const int MaxSequenceItems = 20_000;
    /// <summary>
    /// Four-byte marker expected right after the 128-byte preamble.
    /// </summary>
    private static readonly byte[] DicomPrefix = "DICM"u8.ToArray();

    /// <summary>Verifica se o arquivo parece DICOM sem ler tudo.</summary>
    public static bool LooksLikeDicom(string filePath)
    {
        // Failures to open or read the file mean "not DICOM" here. Other exception types still
        // propagate.
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            return LooksLikeDicom(stream);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool LooksLikeDicom(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The probe must rewind afterwards, so streams that cannot seek are rejected immediately.
        if (!stream.CanSeek) return false;
        long origem = stream.Position;
        try
        {
            byte[] prefixo = new byte[132];
            int lidos = LerCompleto(stream, prefixo);
            // Preamble plus DICM is the conclusive case. Otherwise the first bytes are tested as
            // the header of a bare dataset element.
            if (lidos >= 132 && prefixo.AsSpan(128, 4).SequenceEqual(DicomPrefix)) return true;
            if (lidos < 8) return false;
            return PareceElementoInicial(prefixo, lidos);
        }
        finally
        {
            // The caller's position is restored whether the probe matched, failed or threw.
            stream.Position = origem;
        }
    }

    /// <summary>Lê o arquivo inteiro. Cabeçalho + dataset (pixels incluídos).</summary>
    public static DicomFile Read(string filePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length comes from the file system so the size limit can be checked before any
        // parsing.
        return Read(stream, filePath, new FileInfo(filePath).Length);
    }

    public static DicomFile Read(Stream stream, string filePath, long fileSize)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // MaxFileBytes is 2 GiB, so the message reports 2048 MB.
        if (fileSize > MaxFileBytes)
            throw new InvalidDataException("Arquivo DICOM acima do limite suportado (" + (MaxFileBytes / (1024 * 1024)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB).");

        var reader = new ElementReader(stream, bigEndian: false);
        byte[] prefixo = new byte[132];
        // This read consumes 132 bytes, so when the marker matches, the stream is already at the
        // first meta element.
        bool hasPreamble = LerCompleto(stream, prefixo) >= 132 && prefixo.AsSpan(128, 4).SequenceEqual(DicomPrefix);
        DicomFile arquivo;
        if (hasPreamble)
        {
            arquivo = new DicomFile(filePath) { FileSize = fileSize, HasPreamble = true };
            // File Meta Group sempre usa Explicit VR Little Endian (DICOM Part 10).
            ParseDataset(reader, arquivo.Meta, bigEndian: false, depth: 0, stopWhenGroupChangesFrom: 0x0002);
            arquivo.Meta.ApplyCharacterSet();
            // Trailing nulls are trimmed from the UID. When the element is missing or blank, the
            // default implicit VR little endian stays in place.
            string? syntaxe = arquivo.Meta.GetString(new DicomTag(0x0002, 0x0010));
            if (!string.IsNullOrWhiteSpace(syntaxe)) arquivo.TransferSyntaxUID = syntaxe.Trim().TrimEnd('\0');
            ParseDatasetAfterMeta(reader, arquivo);
        }
        else
        {
            // Alguns arquivos não têm cabeçalho (raro, mas aceito).
            stream.Position = 0;
            // The big-endian probe and LooksExplicitVr each read the first 8 bytes and restore the
            // position, so they do not disturb each other.
            bool bigEndian = DetectExplicitVrBigEndian(stream);
            arquivo = new DicomFile(filePath) { FileSize = fileSize, HasPreamble = false, IsRawDataset = true, IsBigEndian = bigEndian };
            bool explicitVr = new ElementReader(stream, bigEndian).LooksExplicitVr();
            // Big endian always implies explicit VR here. Otherwise the VR-code check chooses
            // between explicit and implicit little endian.
            arquivo.TransferSyntaxUID = bigEndian
                ? DicomTransferSyntax.ExplicitVrBigEndian
                : explicitVr ? DicomTransferSyntax.ExplicitVrLittleEndian : DicomTransferSyntax.ImplicitVrLittleEndian;
            stream.Position = 0;
            // Raw datasets have no meta group, so Meta stays empty and every element goes into
            // Dataset.
            ParseDataset(new ElementReader(stream, bigEndian), arquivo.Dataset, bigEndian, depth: 0);
            arquivo.Dataset.ApplyCharacterSet();
        }
        // Both paths end here. An empty main dataset is rejected even if the meta group parsed.
        Validate(arquivo);
        return arquivo;
    }

    private static void ParseDatasetAfterMeta(ElementReader reader, DicomFile arquivo)
    {
        string syntaxe = arquivo.TransferSyntaxUID;
        // Deflated syntax compresses everything after the meta group, so the remainder is inflated
        // into memory and parsed little endian from there.
        if (string.Equals(syntaxe, DicomTransferSyntax.DeflatedExplicitVrLittleEndian, StringComparison.Ordinal))
        {
            using var deflate = new System.IO.Compression.DeflateStream(reader.Stream, System.IO.Compression.CompressionMode.Decompress, leaveOpen: true);
            var memoria = new MemoryStream();
            byte[] bloco = new byte[81920];
            int lidosBloco;
            while ((lidosBloco = deflate.Read(bloco, 0, bloco.Length)) > 0)
            {
                // The size is checked per 80 KB block, so a small compressed file cannot expand
                // past MaxFileBytes in memory.
                if (memoria.Length + lidosBloco > MaxFileBytes)
                    throw new InvalidDataException("Arquivo DICOM acima do limite suportado (" + (MaxFileBytes / (1024 * 1024)).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB).");
                memoria.Write(bloco, 0, lidosBloco);
            }
            memoria.Position = 0;
            ParseDataset(new ElementReader(memoria, false), arquivo.Dataset, false, depth: 0);
            arquivo.Dataset.ApplyCharacterSet();
            return;
        }

        // Any UID that is neither big endian nor implicit little endian is parsed as little endian
        // without assuming implicit VR. This includes the encapsulated syntaxes.
        bool bigEndian = string.Equals(syntaxe, DicomTransferSyntax.ExplicitVrBigEndian, StringComparison.Ordinal);
        bool implicitVr = string.Equals(syntaxe, DicomTransferSyntax.ImplicitVrLittleEndian, StringComparison.Ordinal);
        arquivo.IsBigEndian = bigEndian;
        Stream stream = reader.Stream;
        // Remembered so that an empty parse can be retried from the same byte.
        long inicio = stream.Position;
        ParseDataset(new ElementReader(stream, bigEndian, implicitVr), arquivo.Dataset, bigEndian, depth: 0);
        arquivo.Dataset.ApplyCharacterSet();
        // Only a completely empty result triggers the retry. A partial parse under a wrong syntax
        // is kept as it is.
        if (arquivo.Dataset.Count == 0)
        {
            // Syntax UID ausente ou errado: tenta a outra codificação antes de falhar.
            stream.Position = inicio;
            // The retry always uses little endian and flips the implicit/explicit assumption.
            ParseDataset(new ElementReader(stream, false, !implicitVr), arquivo.Dataset, false, depth: 0);
            arquivo.Dataset.ApplyCharacterSet();
        }
    }

    private static void Validate(DicomFile arquivo)
    {
        if (arquivo.Dataset.Count == 0)
            throw new InvalidDataException("Nao encontrei elementos DICOM neste arquivo.");
    }

    /// <summary>
    /// Reads elements until one of these happens: the stream ends, a group FFFE tag appears, the
    /// group changes away from stopWhenGroupChangesFrom, or a header cannot be read. For FFFE and
    /// group-change stops, the position is rewound to the tag so the caller reads it next. Returns
    /// the number of elements added, which ParseSequence uses to spot empty items.
    /// </summary>
    private static int ParseDataset(ElementReader reader, DicomDataset dataset, bool bigEndian, int depth, ushort? stopWhenGroupChangesFrom = null)
    {
        // Checked on entry, so a deeply nested item throws before any of its bytes are read.
        if (depth > MaxDepth) throw new InvalidDataException("Sequencia DICOM aninhada demais para ler com seguranca.");
        int lidos = 0;
        while (reader.Stream.Position < reader.Stream.Length)
        {
            long posicao = reader.Stream.Position;
            if (!reader.TryReadTag(out DicomTag tag)) break;
            if (tag.Group == 0xFFFE)
            {
                // Delimitador de item/sequência encontrado fora do contexto do pai.
                reader.Stream.Position = posicao;
                break;
            }
            // Used for the meta group. The first tag outside group 0002 ends it and is left for
            // the main-dataset parse.
            if (stopWhenGroupChangesFrom != null && tag.Group != stopWhenGroupChangesFrom.Value)
            {
                reader.Stream.Position = posicao;
                break;
            }
            // Group length elements are never stored. Their value bytes are jumped over using the
            // declared length.
            if (tag.IsGroupLength)
            {
                if (!reader.TryReadElementHeader(tag, out var _, out int comprimentoGrupo, out bool indefinido)) break;
                if (!indefinido) reader.Stream.Position += comprimentoGrupo;
                continue;
            }
            if (!reader.TryReadElementHeader(tag, out DicomVr vr, out int comprimento, out bool indefinidoElemento)) break;
            // Both SQ elements and any element with undefined length go to ParseSequence, which
            // also handles encapsulated pixel data.
            if (vr == DicomVr.SQ || indefinidoElemento)
            {
                ParseSequence(reader, dataset, tag, vr, bigEndian, depth, comprimento, indefinidoElemento);
                lidos++;
                // A whole sequence counts as one element toward the limit, and exceeding the limit
                // here throws immediately.
                if (lidos > MaxElements) throw new InvalidDataException("Conjunto de dados DICOM muito grande ou corrompido.");
                continue;
            }
            // Remaining bytes are measured from just after the header. A length beyond them would
            // otherwise make ReadBytes return a zero-padded tail.
            if (comprimento < 0 || comprimento > reader.Stream.Length - reader.Stream.Position)
            {
                // Comprimento impossível: registra o restante e encerra de forma segura.
                int restante = (int)Math.Min(int.MaxValue, reader.Stream.Length - reader.Stream.Position);
                byte[] restoBruto = reader.ReadBytes(restante);
                dataset.Add(new DicomElement(tag, vr, Normalize(restoBruto, vr, bigEndian)));
                break;
            }
            byte[] bruto = reader.ReadBytes(comprimento);
            var elemento = new DicomElement(tag, vr, Normalize(bruto, vr, bigEndian));
            dataset.Add(elemento);
            // (0008,0005) is Specific Character Set. It is applied as soon as it is read, before
            // any later element is added to this dataset.
            if (tag == new DicomTag(0x0008, 0x0005)) dataset.ApplyCharacterSet();
            lidos++;
            // For plain elements the loop stops past the limit, and the check after the loop then
            // throws.
            if (lidos > MaxElements) break;
        }
        if (lidos > MaxElements) throw new InvalidDataException("Conjunto de dados DICOM muito grande ou corrompido.");
        return lidos;
    }

    /// <summary>
    /// Undefined-length PixelData is captured as one OB blob. Every other case builds an SQ element
    /// whose items are parsed one level deeper. The sequence ends at the declared byte length, at a
    /// delimiter, or at an unexpected tag.
    /// </summary>
    private static void ParseSequence(ElementReader reader, DicomDataset destino, DicomTag tag, DicomVr vr, bool bigEndian, int depth, int comprimento, bool indefinido)
    {
        if (tag == DicomTag.PixelData && indefinido)
        {
            // Pixel data encapsulado: OB com itens delimitados.
            long inicio = reader.Stream.Position;
            // The skip only measures where the fragments end. The bytes are then reread from the
            // start, so the OB value holds every item tag, length and fragment up to and including
            // the sequence delimiter.
            reader.SaltarAteDelimitadorDeSequencia();
            long fim = reader.Stream.Position;
            reader.Stream.Position = inicio;
            byte[] pixels = reader.ReadBytes((int)Math.Max(0L, fim - inicio));
            destino.Add(new DicomElement(tag, DicomVr.OB, pixels) { HasUndefinedLength = true });
            reader.Stream.Position = fim;
            return;
        }
        var sequencia = new DicomElement(tag, DicomVr.SQ, []) { HasUndefinedLength = indefinido };
        // A defined-length sequence ends at its start plus its length. An undefined-length one
        // runs until a delimiter, an unexpected tag or the end of the stream.
        long fimSequencia = indefinido ? long.MaxValue : reader.Stream.Position + comprimento;
        int itensLidos = 0;
        while (reader.Stream.Position < Math.Min(fimSequencia, reader.Stream.Length))
        {
            // The counter grows on every loop pass, including the pass that reads the closing
            // delimiter.
            if (itensLidos++ > MaxSequenceItems) throw new InvalidDataException("Sequencia DICOM com itens demais para ler com seguranca.");
            long inicioItem = reader.Stream.Position;
            if (!reader.TryReadTag(out DicomTag delimitador)) break;
            // The 4-byte length that follows a delimiter tag is read and discarded.
            if (delimitador == DicomTag.SequenceDelimitation)
            {
                reader.ReadUInt32();
                break;
            }
            if (delimitador == DicomTag.ItemDelimitation)
            {
                reader.ReadUInt32();
                break;
            }
            // Any other tag means the sequence ended without a delimiter. The tag is rewound so
            // the parent dataset reads it.
            if (delimitador != DicomTag.Item)
            {
                reader.Stream.Position = inicioItem;
                break;
            }
            uint compItem = reader.ReadUInt32();
            var item = new DicomDataset();
            // An undefined-length item ends at its item delimiter, not at a byte count.
            if (compItem == uint.MaxValue)
            {
                // Zero elements means ParseDataset stopped immediately, for example at a FFFE tag.
                // Eight bytes are skipped, a tag plus its length, clamped to the end of the
                // stream.
                if (ParseDataset(reader, item, bigEndian, depth + 1) == 0)
                    reader.Stream.Position = Math.Min(reader.Stream.Length, reader.Stream.Position + 8);
                else
                {
                    // ParseDataset left the position at the tag that stopped it. That tag is
                    // consumed only if it is the item delimiter; otherwise the loop sees it next.
                    long posicaoDelimitador = reader.Stream.Position;
                    if (reader.TryReadTag(out DicomTag fimItemTag) && fimItemTag == DicomTag.ItemDelimitation)
                        reader.ReadUInt32();
                    else
                        reader.Stream.Position = posicaoDelimitador;
                }
            }
            else
            {
                // Defined-length items always resume at their computed end, so a parse that stops
                // early or overruns still lands on the next item.
                long fimItem = reader.Stream.Position + compItem;
                if (fimItem > reader.Stream.Length) throw new InvalidDataException("Item de sequencia DICOM fora do arquivo.");
                ParseDataset(reader, item, bigEndian, depth + 1);
                reader.Stream.Position = fimItem;
            }
            item.ApplyCharacterSet();
            sequencia.Items.Add(item);
        }
        // An undefined-length sequence with no items is dropped. A defined-length one is kept even
        // when empty, for example with length 0.
        if (sequencia.Items.Count > 0 || !indefinido) destino.Add(sequencia);
    }

    /// <summary>Reverte o byte swap do Explicit VR Big Endian para trabalhar em little.</summary>
    private static byte[] Normalize(byte[] valor, DicomVr vr, bool bigEndian)
    {
        // Little-endian data and values shorter than 2 bytes are returned untouched. Otherwise
        // bytes are swapped in place inside the array passed in.
        if (!bigEndian || valor.Length < 2) return valor;
        switch (vr)
        {
            // Two-byte units are swapped. For example, big-endian 01 02 becomes 02 01, and a
            // little-endian read of that gives the same 0x0102.
            case DicomVr.OW or DicomVr.SS or DicomVr.US:
                for (int i = 0; i + 2 <= valor.Length; i += 2) (valor[i], valor[i + 1]) = (valor[i + 1], valor[i]);
                break;
            case DicomVr.FL or DicomVr.OL or DicomVr.SL or DicomVr.UL:
                // Four-byte units are reversed by swapping the outer pair and then the inner pair,
                // so 01 02 03 04 becomes 04 03 02 01.
                for (int i = 0; i + 4 <= valor.Length; i += 4)
                {
                    (valor[i], valor[i + 3]) = (valor[i + 3], valor[i]);
                    (valor[i + 1], valor[i + 2]) = (valor[i + 2], valor[i + 1]);
                }
                break;
            case DicomVr.FD or DicomVr.OD or DicomVr.OV or DicomVr.SV or DicomVr.UV:
                // Eight-byte units are reversed by swapping pairs 0-7, 1-6, 2-5 and 3-4.
                for (int i = 0; i + 8 <= valor.Length; i += 8)
                    for (int j = 0; j < 4; j++) (valor[i + j], valor[i + 7 - j]) = (valor[i + 7 - j], valor[i + j]);
                break;
        }
        return valor;
    }

    /// <summary>Heurística: lido em Big Endian, o grupo do primeiro elemento é 0002 ou 0008 e vem seguido de um código VR válido.</summary>
    private static bool DetectExplicitVrBigEndian(Stream stream)
    {
        // The position is restored in finally, so the caller can run the next probe from the same
        // byte.
        long origem = stream.Position;
        try
        {
            byte[] head = new byte[8];
            if (LerCompleto(stream, head) < 8) return false;
            // For example, leading bytes 00 08 read big endian give group 0x0008, but read little
            // endian they give 0x0800.
            ushort gruposNoBigEndian = BinaryPrimitives.ReadUInt16BigEndian(head);
            string vr = Encoding.ASCII.GetString(head, 4, 2);
            // (0002,xxxx) é o início habitual do meta group — ainda assim pode ser little.
            return (gruposNoBigEndian == 0x8 || gruposNoBigEndian == 0x2) && EhCodigoVr(vr);
        }
        finally
        {
            stream.Position = origem;
        }
    }

    /// <summary>
    /// Tests whether the buffer starts like a little-endian dataset. With a VR code at bytes 4-5, a
    /// dictionary tag or any non-private tag passes. Without one, the tag must be in the dictionary
    /// and its implicit length must be at most 64 MiB.
    /// </summary>
    private static bool PareceElementoInicial(byte[] buffer, int lidos)
    {
        ushort grupo = BinaryPrimitives.ReadUInt16LittleEndian(buffer);
        ushort elemento = BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(2));
        var tag = new DicomTag(grupo, elemento);
        if (lidos >= 8 && EhCodigoVr(Encoding.ASCII.GetString(buffer, 4, 2)))
            return DicomDictionary.TryGet(tag, out _) || !tag.IsPrivate;
        if (!DicomDictionary.TryGet(tag, out DicomTagInfo info)) return false;
        uint comprimento = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(4));
        // Long-length VRs take the length from offset 8. The buffer is 132 bytes, so that offset
        // is always in range, and bytes that were never read stay zero.
        if (info.Vr.UsesLongLength())
        {
            comprimento = BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(8));
        }
        // A length above 64 MiB rejects the guess.
        return comprimento <= 64UL * 1024 * 1024;
    }

    private static bool EhCodigoVr(string texto)
    {
        // Both characters must be uppercase ASCII letters and must also map to a VR other than
        // Unknown.
        if (texto.Length != 2) return false;
        return char.IsAsciiLetterUpper(texto[0]) && char.IsAsciiLetterUpper(texto[1])
            && DicomVrExtensions.FromCode(texto) != DicomVr.Unknown;
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested. The result is short only
    /// when the stream ends.
    /// </summary>
    private static int LerCompleto(Stream stream, byte[] destino)
    {
        int total = 0;
        while (total < destino.Length)
        {
            int lidos = stream.Read(destino, total, destino.Length - total);
            if (lidos <= 0) break;
            total += lidos;
        }
        return total;
    }

    private sealed partial class ElementReader
    {
        /// <summary>
        /// Sets the byte order for every multi-byte integer this reader decodes, including tag
        /// group and element numbers.
        /// </summary>
        private readonly bool _bigEndian;
        private readonly bool _assumeImplicitVr;

        public ElementReader(Stream stream, bool bigEndian, bool assumeImplicitVr = false)
        {
            Stream = stream;
            _bigEndian = bigEndian;
            _assumeImplicitVr = assumeImplicitVr;
        }

        public Stream Stream { get; }

        public ushort ReadUInt16()
        {
            Span<byte> bytes = stackalloc byte[2];
            // ReadExactly throws on a short stream. TryReadTag checks the remaining length first
            // so that parsing can stop quietly.
            Stream.ReadExactly(bytes);
            return _bigEndian ? BinaryPrimitives.ReadUInt16BigEndian(bytes) : BinaryPrimitives.ReadUInt16LittleEndian(bytes);
        }

        public uint ReadUInt32()
        {
            Span<byte> bytes = stackalloc byte[4];
            Stream.ReadExactly(bytes);
            return _bigEndian ? BinaryPrimitives.ReadUInt32BigEndian(bytes) : BinaryPrimitives.ReadUInt32LittleEndian(bytes);
        }

        public byte[] ReadBytes(int quantidade)
        {
            // Zero or negative counts return empty without touching the stream. If the stream ends
            // early, the unread tail of the array stays zero.
            if (quantidade <= 0) return [];
            byte[] bytes = new byte[quantidade];
            LerCompleto(Stream, bytes);
            return bytes;
        }

        public bool TryReadTag(out DicomTag tag)
        {
            tag = default;
            // With fewer than 4 bytes left, the method returns false instead of letting ReadUInt16
            // throw.
            if (Stream.Length - Stream.Position < 4) return false;
            ushort grupo = ReadUInt16();
            ushort elemento = ReadUInt16();
            tag = new DicomTag(grupo, elemento);
            return true;
        }

        public bool LooksExplicitVr()
        {
            long inicio = Stream.Position;
            try
            {
                // A full 8-byte header is required. In explicit VR the VR code occupies bytes 4-5.
                if (Stream.Length - Stream.Position < 8) return false;
                byte[] head = new byte[8];
                LerCompleto(Stream, head);
                return EhCodigoVr(Encoding.ASCII.GetString(head, 4, 2));
            }
            finally
            {
                Stream.Position = inicio;
            }
        }

        /// <summary>Avança até o delimitador de sequência após um PixelData indefinido.</summary>
        public void SaltarAteDelimitadorDeSequencia()
        {
            // Walks item tag and length pairs for fragments. It stops after the sequence
            // delimiter, or before any tag that is neither an item nor that delimiter.
            while (Stream.Length - Stream.Position >= 8)
            {
                long posicao = Stream.Position;
                if (!TryReadTag(out DicomTag tag)) break;
                if (tag == DicomTag.SequenceDelimitation)
                {
                    ReadUInt32();
                    return;
                }
                if (tag != DicomTag.Item)
                {
                    Stream.Position = posicao;
                    return;
                }
                uint comprimento = ReadUInt32();
                // An undefined or oversized fragment length moves the position to the end of the
                // stream rather than past it. An undefined length also ends the walk.
                if (comprimento == uint.MaxValue || comprimento > Stream.Length - Stream.Position)
                {
                    Stream.Position = Math.Min(Stream.Length, Stream.Position + Math.Max(0u, comprimento));
                    if (comprimento == uint.MaxValue) return;
                    continue;
                }
                Stream.Position += comprimento;
            }
        }

        /// <summary>
        /// Converts a declared length to int. Lengths above int.MaxValue throw, and lengths beyond
        /// the remaining bytes are clamped to what remains. For example, 1000 declared with 600
        /// left returns 600.
        /// </summary>
        private int Checar(uint tamanho, DicomTag tag)
        {
            if (tamanho > int.MaxValue) throw new InvalidDataException("Elemento DICOM " + tag.ToString() + " com tamanho invalido.");
            long restante = Stream.Length - Stream.Position;
            if (tamanho > restante) return (int)Math.Max(0L, restante);
            return (int)tamanho;
        }
    }
}
