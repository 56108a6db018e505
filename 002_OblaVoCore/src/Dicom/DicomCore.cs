/*
 * Contract for decoders that turn one compressed encapsulated frame into frame data.
 */
using System.Buffers.Binary;

namespace OblaVo.Core.Dicom;
public interface IEncapsulatedFrameDecoder
{
    bool CanDecode(string transferSyntaxUid);
    DicomFrameData Decode(byte[] compressedFrame, DicomImageInfo info, string transferSyntaxUid);
}
