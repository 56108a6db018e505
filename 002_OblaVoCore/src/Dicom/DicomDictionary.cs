/*
 * Supplies a fixed in-memory table that maps DICOM tags to a keyword and a value representation.
 * Build fills it once when the static field initialises, and no member writes to it afterwards.
 * TryGet, Describe and VrOf are read-only lookups by tag. Unknown tags get fallbacks instead of
 * errors: VrOf returns UN, Describe returns one fixed text, and TryGet reports false. The table
 * includes each tag that DicomDataset's shortcut properties and ApplyCharacterSet read.
 */
namespace OblaVo.Core.Dicom;

/// <summary>
/// Carries its own Tag, equal to its dictionary key, so an entry taken from TryGet needs no
/// separate key.
/// </summary>
public sealed record DicomTagInfo(DicomTag Tag, string Keyword, DicomVr Vr);

public static class DicomDictionary
{
    /// <summary>
    /// Initialised once by the type's static initialiser. The dictionary is private and is only
    /// read after Build returns.
    /// </summary>
    private static readonly Dictionary<DicomTag, DicomTagInfo> Entries = Build();

    /// <summary>
    /// The null-forgiving operator only quiets the compiler. On a miss, info is null despite its
    /// non-nullable type, so callers must test the result before using it.
    /// </summary>
    public static bool TryGet(DicomTag tag, out DicomTagInfo info) => Entries.TryGetValue(tag, out info!);

    public static string Describe(DicomTag tag)
    {
        if (!Entries.TryGetValue(tag, out var info))
        {
            // Every unknown tag, private ones included, yields this same literal rather than its
            // own group and element numbers.
            return "(gggg,eeee)";
        }

        // Gives the keyword followed by the VR's ToCode text in parentheses; for (0010,0010) that
        // is PatientName with the code for PN.
        return $"{info.Keyword} ({info.Vr.ToCode()})";
    }

    public static DicomVr VrOf(DicomTag tag)
    {
        // Returns UN for any tag not in the table, so callers always get a value without a
        // separate lookup.
        return Entries.TryGetValue(tag, out var info) ? info.Vr : DicomVr.UN;
    }

    /// <summary>
    /// Each entry is one call to the local Add. The result is a hash map, so call order has no
    /// effect on lookups except where a tag is written twice.
    /// </summary>
    private static Dictionary<DicomTag, DicomTagInfo> Build()
    {
        var map = new Dictionary<DicomTag, DicomTagInfo>();

        void Add(ushort group, ushort element, string keyword, DicomVr vr)
        {
            // Indexer assignment means a tag added twice keeps its last entry, and Build never
            // throws on repeats. The tag is built twice: once as the key and once inside the
            // record.
            map[new DicomTag(group, element)] = new DicomTagInfo(new DicomTag(group, element), keyword, vr);
        }

        // --- File meta information ---
        Add(0x0002, 0x0000, "FileMetaInformationGroupLength", DicomVr.UL);
        // UL for the group length, OB for the version bytes and UI for the UIDs are the VRs VrOf
        // returns for these meta header tags.
        Add(0x0002, 0x0001, "FileMetaInformationVersion", DicomVr.OB);
        Add(0x0002, 0x0002, "MediaStorageSOPClassUID", DicomVr.UI);
        Add(0x0002, 0x0003, "MediaStorageSOPInstanceUID", DicomVr.UI);
        Add(0x0002, 0x0010, "TransferSyntaxUID", DicomVr.UI);
        Add(0x0002, 0x0012, "ImplementationClassUID", DicomVr.UI);
        Add(0x0002, 0x0013, "ImplementationVersionName", DicomVr.SH);
        Add(0x0002, 0x0016, "SourceApplicationEntityTitle", DicomVr.AE);
        Add(0x0002, 0x0100, "PrivateInformationCreatorUID", DicomVr.UI);
        Add(0x0002, 0x0102, "PrivateInformation", DicomVr.OB);

        // --- Identifying group (0008) ---
        Add(0x0008, 0x0005, "SpecificCharacterSet", DicomVr.CS);
        // SpecificCharacterSet, just before this comment, is the tag
        // DicomDataset.ApplyCharacterSet reads, and it is listed as CS.
        Add(0x0008, 0x0008, "ImageType", DicomVr.CS);
        Add(0x0008, 0x0012, "InstanceCreationDate", DicomVr.DA);
        Add(0x0008, 0x0013, "InstanceCreationTime", DicomVr.TM);
        Add(0x0008, 0x0016, "SOPClassUID", DicomVr.UI);
        Add(0x0008, 0x0018, "SOPInstanceUID", DicomVr.UI);
        Add(0x0008, 0x0020, "StudyDate", DicomVr.DA);
        Add(0x0008, 0x0021, "SeriesDate", DicomVr.DA);
        Add(0x0008, 0x0022, "AcquisitionDate", DicomVr.DA);
        Add(0x0008, 0x0023, "ContentDate", DicomVr.DA);
        Add(0x0008, 0x002A, "AcquisitionDateTime", DicomVr.DT);
        Add(0x0008, 0x0030, "StudyTime", DicomVr.TM);
        Add(0x0008, 0x0031, "SeriesTime", DicomVr.TM);
        Add(0x0008, 0x0032, "AcquisitionTime", DicomVr.TM);
        Add(0x0008, 0x0033, "ContentTime", DicomVr.TM);
        Add(0x0008, 0x0050, "AccessionNumber", DicomVr.SH);
        Add(0x0008, 0x0060, "Modality", DicomVr.CS);
        Add(0x0008, 0x0064, "ConversionType", DicomVr.CS);
        Add(0x0008, 0x0070, "Manufacturer", DicomVr.LO);
        Add(0x0008, 0x0080, "InstitutionName", DicomVr.LO);
        Add(0x0008, 0x0081, "InstitutionAddress", DicomVr.ST);
        Add(0x0008, 0x0090, "ReferringPhysicianName", DicomVr.PN);
        Add(0x0008, 0x0100, "CodeValue", DicomVr.SH);
        Add(0x0008, 0x0102, "CodingSchemeDesignator", DicomVr.SH);
        Add(0x0008, 0x0104, "CodeMeaning", DicomVr.LO);
        Add(0x0008, 0x1030, "StudyDescription", DicomVr.LO);
        // SQ entries such as this one mark sequences. The table records only their VR, not what
        // items they hold.
        Add(0x0008, 0x1032, "ProcedureCodeSequence", DicomVr.SQ);
        Add(0x0008, 0x103E, "SeriesDescription", DicomVr.LO);
        Add(0x0008, 0x1040, "InstitutionalDepartmentName", DicomVr.LO);
        Add(0x0008, 0x1050, "PerformingPhysicianName", DicomVr.PN);
        Add(0x0008, 0x1060, "NameOfPhysiciansReadingStudy", DicomVr.PN);
        Add(0x0008, 0x1070, "OperatorsName", DicomVr.PN);
        Add(0x0008, 0x1080, "AdmittingDiagnosesDescription", DicomVr.LO);
        Add(0x0008, 0x1090, "ManufacturerModelName", DicomVr.LO);
        Add(0x0008, 0x1110, "ReferencedStudySequence", DicomVr.SQ);
        Add(0x0008, 0x1111, "ReferencedPerformedProcedureStepSequence", DicomVr.SQ);
        Add(0x0008, 0x1140, "ReferencedImageSequence", DicomVr.SQ);
        Add(0x0008, 0x2111, "DerivationDescription", DicomVr.ST);
        Add(0x0008, 0x2112, "SourceImageSequence", DicomVr.SQ);
        Add(0x0008, 0x2218, "AnatomicRegionSequence", DicomVr.SQ);
        Add(0x0008, 0x3010, "IrradiationEventUID", DicomVr.UI);

        // --- Patient group (0010) ---
        Add(0x0010, 0x0010, "PatientName", DicomVr.PN);
        // These patient tags back DicomDataset's patient properties. PatientAge is AS, and
        // PatientWeight is DS and is read through GetNumberText as a double.
        Add(0x0010, 0x0020, "PatientID", DicomVr.LO);
        Add(0x0010, 0x0021, "IssuerOfPatientID", DicomVr.LO);
        Add(0x0010, 0x0030, "PatientBirthDate", DicomVr.DA);
        Add(0x0010, 0x0032, "PatientBirthTime", DicomVr.TM);
        Add(0x0010, 0x0040, "PatientSex", DicomVr.CS);
        Add(0x0010, 0x1000, "OtherPatientIDs", DicomVr.LO);
        Add(0x0010, 0x1001, "OtherPatientNames", DicomVr.PN);
        Add(0x0010, 0x1010, "PatientAge", DicomVr.AS);
        Add(0x0010, 0x1020, "PatientSize", DicomVr.DS);
        Add(0x0010, 0x1030, "PatientWeight", DicomVr.DS);
        Add(0x0010, 0x2000, "MedicalAlerts", DicomVr.LO);
        Add(0x0010, 0x2110, "Allergies", DicomVr.LO);
        Add(0x0010, 0x2150, "CountryOfResidence", DicomVr.LO);
        Add(0x0010, 0x2180, "Occupation", DicomVr.LO);
        Add(0x0010, 0x21B0, "AdditionalPatientHistory", DicomVr.LT);
        Add(0x0010, 0x4000, "PatientComments", DicomVr.LT);

        // --- Acquisition group (0018) ---
        Add(0x0018, 0x0015, "BodyPartExamined", DicomVr.CS);
        // Most acquisition measurements in this group are DS or IS. SliceThickness and KVP among
        // them back DicomDataset's SliceThickness and Kvp properties.
        Add(0x0018, 0x0020, "ScanningSequence", DicomVr.CS);
        Add(0x0018, 0x0021, "SequenceVariant", DicomVr.CS);
        Add(0x0018, 0x0022, "ScanOptions", DicomVr.CS);
        Add(0x0018, 0x0023, "MRAcquisitionType", DicomVr.CS);
        Add(0x0018, 0x0024, "SequenceName", DicomVr.SH);
        Add(0x0018, 0x0050, "SliceThickness", DicomVr.DS);
        Add(0x0018, 0x0060, "KVP", DicomVr.DS);
        Add(0x0018, 0x0070, "CountsAccumulated", DicomVr.IS);
        Add(0x0018, 0x0080, "RepetitionTime", DicomVr.DS);
        Add(0x0018, 0x0081, "EchoTime", DicomVr.DS);
        Add(0x0018, 0x0082, "InversionTime", DicomVr.DS);
        Add(0x0018, 0x0083, "NumberOfAverages", DicomVr.DS);
        Add(0x0018, 0x0084, "ImagingFrequency", DicomVr.DS);
        Add(0x0018, 0x0085, "ImagedNucleus", DicomVr.SH);
        Add(0x0018, 0x0086, "EchoNumbers", DicomVr.IS);
        Add(0x0018, 0x0087, "MagneticFieldStrength", DicomVr.DS);
        Add(0x0018, 0x0088, "SpacingBetweenSlices", DicomVr.DS);
        Add(0x0018, 0x0090, "DataCollectionDiameter", DicomVr.DS);
        Add(0x0018, 0x1000, "DeviceSerialNumber", DicomVr.LO);
        Add(0x0018, 0x1020, "SoftwareVersions", DicomVr.LO);
        Add(0x0018, 0x1030, "ProtocolName", DicomVr.LO);
        Add(0x0018, 0x1100, "ReconstructionDiameter", DicomVr.DS);
        Add(0x0018, 0x1110, "DistanceSourceToDetector", DicomVr.DS);
        Add(0x0018, 0x1111, "DistanceSourceToPatient", DicomVr.DS);
        Add(0x0018, 0x1150, "ExposureTime", DicomVr.IS);
        Add(0x0018, 0x1151, "XRayTubeCurrent", DicomVr.IS);
        Add(0x0018, 0x1152, "Exposure", DicomVr.IS);
        Add(0x0018, 0x1153, "ExposureInuAs", DicomVr.IS);
        Add(0x0018, 0x1155, "FilterType", DicomVr.SH);
        Add(0x0018, 0x1160, "GeneratorPower", DicomVr.IS);
        Add(0x0018, 0x1190, "FocalSpots", DicomVr.DS);
        Add(0x0018, 0x1210, "ConvolutionKernel", DicomVr.SH);
        Add(0x0018, 0x5100, "PatientPosition", DicomVr.CS);
        Add(0x0018, 0x6011, "SequenceOfUltrasoundRegions", DicomVr.SQ);
        Add(0x0018, 0x9004, "ContentQualification", DicomVr.CS);

        // --- Relationship group (0020) ---
        Add(0x0020, 0x000D, "StudyInstanceUID", DicomVr.UI);
        // StudyInstanceUID, just before this comment, and SeriesInstanceUID here are UI.
        // InstanceNumber and SeriesNumber are IS, yet DicomDataset exposes them through GetString
        // as text.
        Add(0x0020, 0x000E, "SeriesInstanceUID", DicomVr.UI);
        Add(0x0020, 0x0010, "StudyID", DicomVr.SH);
        Add(0x0020, 0x0011, "SeriesNumber", DicomVr.IS);
        Add(0x0020, 0x0012, "AcquisitionNumber", DicomVr.IS);
        Add(0x0020, 0x0013, "InstanceNumber", DicomVr.IS);
        Add(0x0020, 0x0020, "PatientOrientation", DicomVr.CS);
        Add(0x0020, 0x0032, "ImagePositionPatient", DicomVr.DS);
        Add(0x0020, 0x0037, "ImageOrientationPatient", DicomVr.DS);
        Add(0x0020, 0x0052, "FrameOfReferenceUID", DicomVr.UI);
        Add(0x0020, 0x1041, "SliceLocation", DicomVr.DS);
        Add(0x0020, 0x4000, "ImageComments", DicomVr.LT);

        // --- Image presentation group (0028) ---
        Add(0x0028, 0x0002, "SamplesPerPixel", DicomVr.US);
        // PhotometricInterpretation is added again further down with the same keyword and VR, and
        // that later indexer write replaces this record with an equal one.
        Add(0x0028, 0x0004, "PhotometricInterpretation", DicomVr.CS);
        Add(0x0028, 0x0006, "PlanarConfiguration", DicomVr.US);
        Add(0x0028, 0x0008, "NumberOfFrames", DicomVr.IS);
        Add(0x0028, 0x0009, "FrameIncrementPointer", DicomVr.AT);
        // Rows and Columns are US, but DicomDataset reads them with GetString. GetUShort is the
        // getter that clamps a number into the US range.
        Add(0x0028, 0x0010, "Rows", DicomVr.US);
        Add(0x0028, 0x0011, "Columns", DicomVr.US);
        Add(0x0028, 0x0030, "PixelSpacing", DicomVr.DS);
        Add(0x0028, 0x0031, "ZoomFactor", DicomVr.DS);
        Add(0x0028, 0x0034, "PixelAspectRatio", DicomVr.IS);
        Add(0x0028, 0x0100, "BitsAllocated", DicomVr.US);
        Add(0x0028, 0x0101, "BitsStored", DicomVr.US);
        Add(0x0028, 0x0102, "HighBit", DicomVr.US);
        Add(0x0028, 0x0103, "PixelRepresentation", DicomVr.US);
        Add(0x0028, 0x0106, "SmallestImagePixelValue", DicomVr.US);
        Add(0x0028, 0x0107, "LargestImagePixelValue", DicomVr.US);
        Add(0x0028, 0x0120, "PixelPaddingValue", DicomVr.US);
        Add(0x0028, 0x0121, "PixelPaddingRangeLimit", DicomVr.US);
        // WindowCenter through RescaleSlope are DS, matching DicomDataset's Text properties, which
        // format these tags with GetNumberText.
        Add(0x0028, 0x1050, "WindowCenter", DicomVr.DS);
        Add(0x0028, 0x1051, "WindowWidth", DicomVr.DS);
        Add(0x0028, 0x1052, "RescaleIntercept", DicomVr.DS);
        Add(0x0028, 0x1053, "RescaleSlope", DicomVr.DS);
        Add(0x0028, 0x1054, "RescaleType", DicomVr.LO);
        Add(0x0028, 0x1055, "WindowCenterWidthExplanation", DicomVr.LO);
        Add(0x0028, 0x1056, "VOILUTFunction", DicomVr.CS);
        Add(0x0028, 0x1101, "RedPaletteColorLookupTableDescriptor", DicomVr.US);
        Add(0x0028, 0x1102, "GreenPaletteColorLookupTableDescriptor", DicomVr.US);
        Add(0x0028, 0x1103, "BluePaletteColorLookupTableDescriptor", DicomVr.US);
        Add(0x0028, 0x1201, "RedPaletteColorLookupTableData", DicomVr.OW);
        Add(0x0028, 0x1202, "GreenPaletteColorLookupTableData", DicomVr.OW);
        Add(0x0028, 0x1203, "BluePaletteColorLookupTableData", DicomVr.OW);
        Add(0x0028, 0x2110, "LossyImageCompression", DicomVr.CS);
        Add(0x0028, 0x2112, "LossyImageCompressionRatio", DicomVr.DS);
        Add(0x0028, 0x2114, "LossyImageCompressionMethod", DicomVr.CS);

        // --- Requested procedure / visit / results group (0032, 0038, 0040) and legacy nuclear (0054) ---
        Add(0x0032, 0x1032, "RequestingPhysician", DicomVr.PN);
        // From here on, entries are grouped by topic rather than by tag number. Lookups hash the
        // tag, so placement in Build does not matter.
        Add(0x0032, 0x1060, "RequestedProcedureDescription", DicomVr.LO);
        Add(0x0032, 0x4000, "StudyComments", DicomVr.LT);
        Add(0x0038, 0x0010, "AdmissionID", DicomVr.LO);
        Add(0x0038, 0x0300, "CurrentPatientLocation", DicomVr.LO);
        Add(0x0038, 0x4000, "VisitComments", DicomVr.LT);
        Add(0x0040, 0x0254, "PerformedProcedureStepDescription", DicomVr.LO);
        Add(0x0040, 0x1001, "RequestedProcedureID", DicomVr.SH);
        Add(0x0040, 0xA160, "TextValue", DicomVr.UT);
        // Lookups are by tag, so a keyword shared with another tag would not collide with it.
        Add(0x0040, 0xA730, "ContentSequence", DicomVr.SQ);
        Add(0x0054, 0x0016, "RadiopharmaceuticalInformationSequence", DicomVr.SQ);
        Add(0x0054, 0x1001, "Units", DicomVr.CS);
        Add(0x0054, 0x1300, "FrameReferenceTime", DicomVr.DS);

        // --- Groups 0060 and 0070 ---
        Add(0x0060, 0x0010, "KVP", DicomVr.DS);
        // KVP, just before this comment, and DistanceSourceToDetector here reuse the keywords of
        // (0018,0060) and (0018,1110). DicomDataset.Kvp reads (0018,0060), so this group's KVP
        // does not feed it.
        Add(0x0060, 0x0020, "DistanceSourceToDetector", DicomVr.DS);
        Add(0x0070, 0x0001, "GraphicAnnotationSequence", DicomVr.SQ);

        // --- Hanging protocol / structure set groups ---
        Add(0x3002, 0x0002, "HangingProtocolName", DicomVr.SH);
        // The structure-set and ROI tags in group 3006 are mostly sequences and are recorded as
        // SQ.
        Add(0x3006, 0x0002, "StructureSetLabel", DicomVr.SH);
        Add(0x3006, 0x0008, "StructureSetDate", DicomVr.DA);
        Add(0x3006, 0x0010, "ReferencedFrameOfReferenceSequence", DicomVr.SQ);
        Add(0x3006, 0x0020, "StructureSetROISequence", DicomVr.SQ);
        Add(0x3006, 0x0039, "ROIContourSequence", DicomVr.SQ);
        Add(0x3006, 0x0080, "RTROIObservationsSequence", DicomVr.SQ);

        // --- Photometric / functional group sequences ---
        Add(0x0028, 0x0004, "PhotometricInterpretation", DicomVr.CS);
        Add(0x2050, 0x0020, "PresentationLUTShape", DicomVr.CS);
        Add(0x5200, 0x9229, "SharedFunctionalGroupsSequence", DicomVr.SQ);
        Add(0x5200, 0x9230, "PerFrameFunctionalGroupsSequence", DicomVr.SQ);

        // --- Image value groups ---
        Add(0x7FE0, 0x0008, "FloatPixelData", DicomVr.OF);
        // The pixel data entries use OF, OD and OW, and VrOf reports these for (7FE0,0008),
        // (7FE0,0009) and (7FE0,0010).
        Add(0x7FE0, 0x0009, "DoubleFloatPixelData", DicomVr.OD);
        Add(0x7FE0, 0x0010, "PixelData", DicomVr.OW);

        // --- Remaining commonly parsed attributes ---
        Add(0x0008, 0x0054, "RetrieveAETitle", DicomVr.AE);
        // Tags in this block fall in groups already used above. They still sit in one shared map,
        // so this grouping only aids reading.
        Add(0x0008, 0x0092, "PatientInstitutionResidence", DicomVr.LO);
        Add(0x0040, 0x0241, "PerformedStationAETitle", DicomVr.AE);
        Add(0x0012, 0x0062, "PatientIdentityRemoved", DicomVr.CS);
        // The de-identification tags in group 0012 use CS for the flag, LO for the method and SQ
        // for the code sequence.
        Add(0x0012, 0x0063, "DeidentificationMethod", DicomVr.LO);
        Add(0x0012, 0x0064, "DeidentificationMethodCodeSequence", DicomVr.SQ);

        // --- Cardiac / MR / CT / US / XA / DX / MG group extensions ---
        Add(0x0018, 0x1060, "TriggerTime", DicomVr.DS);
        // FrameTime and FrameTimeVector are DS and NominalInterval is IS. As with every entry,
        // only the keyword and VR are stored, not units or multiplicity.
        Add(0x0018, 0x1062, "NominalInterval", DicomVr.IS);
        Add(0x0018, 0x1063, "FrameTime", DicomVr.DS);
        Add(0x0018, 0x1065, "FrameTimeVector", DicomVr.DS);
        Add(0x0018, 0x1088, "NumberOfPhases", DicomVr.IS);
        Add(0x0018, 0x1310, "AcquisitionMatrix", DicomVr.US);
        Add(0x0018, 0x1312, "InPlanePhaseEncodingDirection", DicomVr.CS);
        Add(0x0018, 0x1314, "FlipAngle", DicomVr.DS);
        Add(0x0018, 0x1315, "VariableFlipAngleFlag", DicomVr.CS);
        Add(0x0018, 0x1316, "SAR", DicomVr.DS);
        Add(0x0018, 0x1318, "dBdt", DicomVr.DS);
        Add(0x0018, 0x5101, "ViewPosition", DicomVr.CS);
        Add(0x0018, 0x7004, "DetectorType", DicomVr.CS);
        Add(0x0018, 0x7005, "DetectorConfiguration", DicomVr.CS);
        Add(0x0018, 0x700A, "DetectorID", DicomVr.SH);
        Add(0x0018, 0x700B, "DateOfLastDetectorCalibration", DicomVr.DA);
        Add(0x0018, 0x700C, "TimeOfLastDetectorCalibration", DicomVr.TM);
        Add(0x0018, 0x700E, "ExposuresOnDetectorSinceLastCalibration", DicomVr.IS);
        Add(0x0018, 0x7010, "DetectorPrimaryAngle", DicomVr.DS);
        Add(0x0018, 0x7011, "DetectorSecondaryAngle", DicomVr.DS);
        Add(0x0018, 0x1400, "AcquisitionDeviceProcessingDescription", DicomVr.LO);
        Add(0x0018, 0x5011, "TransducerData", DicomVr.LO);
        Add(0x0018, 0x5012, "FocusDepth", DicomVr.DS);
        Add(0x0018, 0x5020, "ProcessingFunction", DicomVr.LO);
        Add(0x0018, 0x5021, "PostprocessingFunction", DicomVr.LO);
        Add(0x0018, 0x5030, "DeviceSettingDescription", DicomVr.OB);
        Add(0x0018, 0x5050, "NumberOfScreens", DicomVr.US);
        // SequenceOfUltrasoundRegions was already added in the acquisition block, and this call
        // rewrites the same tag with an equal record.
        Add(0x0018, 0x6011, "SequenceOfUltrasoundRegions", DicomVr.SQ);
        Add(0x0018, 0x6012, "RegionSpatialFormat", DicomVr.US);
        Add(0x0018, 0x6014, "RegionDataType", DicomVr.US);
        // Region bounds are UL, reference pixels SL and physical deltas FD. This lets VrOf tell
        // unsigned, signed and double-precision binary values apart for these tags.
        Add(0x0018, 0x6016, "RegionLocationMinX0", DicomVr.UL);
        Add(0x0018, 0x6018, "RegionLocationMinY0", DicomVr.UL);
        Add(0x0018, 0x601A, "RegionLocationMaxX1", DicomVr.UL);
        Add(0x0018, 0x601C, "RegionLocationMaxY1", DicomVr.UL);
        Add(0x0018, 0x6020, "ReferencePixelX0", DicomVr.SL);
        Add(0x0018, 0x6022, "ReferencePixelY0", DicomVr.SL);
        Add(0x0018, 0x6024, "PhysicalUnitsXDirection", DicomVr.US);
        Add(0x0018, 0x6026, "PhysicalUnitsYDirection", DicomVr.US);
        Add(0x0018, 0x602E, "PhysicalDeltaX", DicomVr.FD);
        Add(0x0018, 0x602F, "PhysicalDeltaY", DicomVr.FD);

        // --- Encapsulated documents ---
        Add(0x0042, 0x0011, "EncapsulatedDocument", DicomVr.OB);
        // The encapsulated document itself is OB, which is binary, while its MIME type here is LO
        // text.
        Add(0x0042, 0x0012, "MIMETypeOfEncapsulatedDocument", DicomVr.LO);

        // The returned map becomes Entries, and nothing else keeps a reference through which it
        // could change later.
        return map;
    }
}
