using System.Text;

namespace OblaVo.Core.Dicom;

public static partial class DicomFileReader
{
    private sealed partial class ElementReader
    {
        /// <summary>
        /// Lê VR e comprimento logo após a tag. Em Explicit VR um código desconhecido faz o
        /// elemento ser lido como Implicit VR (VR do dicionário e comprimento de 32 bits).
        /// Comprimento 0xFFFFFFFF é indefinido e volta como -1.
        /// </summary>
        public bool TryReadElementHeader(DicomTag tag, out DicomVr vr, out int length, out bool undefinedLength)
        {
            vr = DicomVr.Unknown;
            length = 0;
            undefinedLength = false;
            if (Stream.Length - Stream.Position < 4) return false;

            uint comprimento;
            if (_assumeImplicitVr || tag.Group == 0xFFFE)
            {
                vr = DicomDictionary.VrOf(tag);
                comprimento = ReadUInt32();
            }
            else
            {
                byte[] codigo = ReadBytes(2);
                string texto = Encoding.ASCII.GetString(codigo);
                if (!EhCodigoVr(texto))
                {
                    Stream.Position -= 2;
                    vr = DicomDictionary.VrOf(tag);
                    comprimento = ReadUInt32();
                }
                else
                {
                    vr = DicomVrExtensions.FromCode(texto);
                    if (vr.UsesLongLength())
                    {
                        if (Stream.Length - Stream.Position < 6) return false;
                        ReadUInt16();
                        comprimento = ReadUInt32();
                    }
                    else
                    {
                        if (Stream.Length - Stream.Position < 2) return false;
                        comprimento = ReadUInt16();
                    }
                }
            }

            if (comprimento == uint.MaxValue)
            {
                undefinedLength = true;
                length = -1;
                return true;
            }

            length = Checar(comprimento, tag);
            return true;
        }
    }
}
