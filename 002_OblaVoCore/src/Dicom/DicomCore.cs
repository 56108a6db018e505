using System.Buffers.Binary;

namespace OblaVo.Core.Dicom;
/// <summary>
/// Unknown is first so a default value means no recognised value representation.
/// </summary>
public enum DicomVr
{
    Unknown, AE, AS, AT, CS, DA, DS, DT, FL, FD, IS, LO, LT, OB, OD, OF,
    OL, OV, OW, PN, SH, SL, SQ, SS, ST, SV, TM, UC, UI, UL, UN, UR, US, UT, UV
}
public interface IEncapsulatedFrameDecoder
{
    /// <summary>
    /// Lets a caller pick among several decoders by transfer syntax before decoding.
    /// </summary>
    bool CanDecode(string transferSyntaxUid);
    DicomFrameData Decode(byte[] compressedFrame, DicomImageInfo info, string transferSyntaxUid);
}
