/*
 * Translates between domain query and record models and C-FIND datasets. Request builders put the
 * caller's values in as matching keys and add other attributes empty as return keys for the
 * responder to fill. The To* mappers read those same attributes back from each response. Missing
 * identifiers become empty strings, optional text becomes null, and dates or counts that do not
 * parse become null. A series query is scoped to one study UID, so the study query is expected to
 * run first to supply it.
 */
using System;
using System.Linq;
using FellowOakDicom;
using FellowOakDicom.Network;
using OpenDicomBurn.Domain;

namespace OpenDicomBurn.Infrastructure.Dicom;

/// <summary>
/// Builds outbound C-FIND request datasets and maps response datasets
/// back onto the domain <see cref="StudyRecord"/> and <see cref="SeriesRecord"/> models.
/// </summary>
internal static class DicomMapping
{
    /// <summary>
    /// Produces the DICOM range form from yyyyMMdd dates. Both bounds give "from-to", only a start
    /// gives the open-ended "from-", and only an end gives "-to". With neither bound it returns
    /// null, which BuildStudyQuery turns into an empty, unconstrained date key.
    /// </summary>
    public static string? BuildDateRange(DateOnly? from, DateOnly? to)
    {
        return (from, to) switch
        {
            ({ } f, { } t) => $"{f:yyyyMMdd}-{t:yyyyMMdd}",
            ({ } f, null) => $"{f:yyyyMMdd}-",
            (null, { } t) => $"-{t:yyyyMMdd}",
            _ => null,
        };
    }

    /// <summary>C-FIND STUDY-level request dataset.</summary>
    public static DicomCFindRequest BuildStudyQuery(QueryCriteria criteria)
    {
        DicomCFindRequest request = new(DicomQueryRetrieveLevel.Study);
        DicomDataset dataset = request.Dataset;
        // Unset criteria are sent as empty strings, which in C-FIND match any value rather than
        // requiring an empty attribute.
        dataset.AddOrUpdate(DicomTag.PatientName, criteria.PatientName ?? string.Empty);
        dataset.AddOrUpdate(DicomTag.PatientID, criteria.PatientId ?? string.Empty);
        dataset.AddOrUpdate(DicomTag.AccessionNumber, criteria.AccessionNumber ?? string.Empty);
        dataset.AddOrUpdate(DicomTag.StudyDate, BuildDateRange(criteria.StudyDateFrom, criteria.StudyDateTo) ?? string.Empty);
        // Modalities is sent as a multi-valued attribute, one value per selected modality.
        dataset.AddOrUpdate(DicomTag.ModalitiesInStudy, criteria.Modalities.ToArray());

        // The empty attributes from here on are return keys, and ToStudyRecord reads each of them
        // back from the responses.
        dataset.AddOrUpdate(DicomTag.StudyInstanceUID, string.Empty);
        dataset.AddOrUpdate(DicomTag.StudyDescription, string.Empty);
        dataset.AddOrUpdate(DicomTag.NumberOfStudyRelatedSeries, string.Empty);
        dataset.AddOrUpdate(DicomTag.NumberOfStudyRelatedInstances, string.Empty);
        dataset.AddOrUpdate(DicomTag.PatientBirthDate, string.Empty);
        dataset.AddOrUpdate(DicomTag.PatientSex, string.Empty);
        dataset.AddOrUpdate(DicomTag.InstitutionName, string.Empty);
        dataset.AddOrUpdate(DicomTag.ReferringPhysicianName, string.Empty);
        dataset.AddOrUpdate(DicomTag.PerformingPhysicianName, string.Empty);
        return request;
    }

    /// <summary>C-FIND SERIES-level request keyed on a known study UID.</summary>
    public static DicomCFindRequest BuildSeriesQuery(string studyInstanceUid)
    {
        DicomCFindRequest request = new(DicomQueryRetrieveLevel.Series);
        DicomDataset dataset = request.Dataset;
        // The study UID is the only matching key; every other attribute is an empty return key.
        dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyInstanceUid);
        dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, string.Empty);
        dataset.AddOrUpdate(DicomTag.SeriesNumber, string.Empty);
        dataset.AddOrUpdate(DicomTag.Modality, string.Empty);
        dataset.AddOrUpdate(DicomTag.SeriesDescription, string.Empty);
        dataset.AddOrUpdate(DicomTag.NumberOfSeriesRelatedInstances, string.Empty);
        return request;
    }

    /// <summary>
    /// nodeId is not in the response; it is stamped on so each record remembers which node
    /// answered. Identifiers fall back to empty strings, while optional descriptive attributes fall
    /// back to null.
    /// </summary>
    public static StudyRecord ToStudyRecord(Guid nodeId, DicomDataset dataset)
    {
        return new StudyRecord
        {
            SourceNodeId = nodeId,
            PatientName = dataset.GetSingleValueOrDefault(DicomTag.PatientName, string.Empty),
            PatientId = dataset.GetSingleValueOrDefault(DicomTag.PatientID, string.Empty),
            StudyInstanceUid = dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, string.Empty),
            AccessionNumber = dataset.GetSingleValueOrDefault<string>(DicomTag.AccessionNumber, null),
            StudyDate = TryParseDicomDate(dataset.GetSingleValueOrDefault(DicomTag.StudyDate, string.Empty)),
            ModalitiesInStudy = dataset.TryGetValues(DicomTag.ModalitiesInStudy, out string[] modalities) ? modalities : Array.Empty<string>(),
            StudyDescription = dataset.GetSingleValueOrDefault<string>(DicomTag.StudyDescription, null),
            NumberOfSeries = TryParseInt(dataset.GetSingleValueOrDefault(DicomTag.NumberOfStudyRelatedSeries, string.Empty)),
            NumberOfInstances = TryParseInt(dataset.GetSingleValueOrDefault(DicomTag.NumberOfStudyRelatedInstances, string.Empty)),
            PatientBirthDate = TryParseDicomDate(dataset.GetSingleValueOrDefault(DicomTag.PatientBirthDate, string.Empty)),
            PatientSex = dataset.GetSingleValueOrDefault<string>(DicomTag.PatientSex, null),
            InstitutionName = dataset.GetSingleValueOrDefault<string>(DicomTag.InstitutionName, null),
            ReferringPhysicianName = dataset.GetSingleValueOrDefault<string>(DicomTag.ReferringPhysicianName, null),
            PerformingPhysicianName = dataset.GetSingleValueOrDefault<string>(DicomTag.PerformingPhysicianName, null),
        };
    }

    /// <summary>
    /// SeriesNumber is kept as the raw string and not parsed; only the instance count is converted
    /// to an int.
    /// </summary>
    public static SeriesRecord ToSeriesRecord(DicomDataset dataset)
    {
        return new SeriesRecord
        {
            StudyInstanceUid = dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, string.Empty),
            SeriesInstanceUid = dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, string.Empty),
            SeriesNumber = dataset.GetSingleValueOrDefault<string>(DicomTag.SeriesNumber, null),
            Modality = dataset.GetSingleValueOrDefault(DicomTag.Modality, string.Empty),
            SeriesDescription = dataset.GetSingleValueOrDefault<string>(DicomTag.SeriesDescription, null),
            NumberOfInstances = TryParseInt(dataset.GetSingleValueOrDefault(DicomTag.NumberOfSeriesRelatedInstances, string.Empty)),
        };
    }

    /// <summary>
    /// Only the exact eight-digit yyyyMMdd form parses, so an empty value or a range such as
    /// "from-to" yields null.
    /// </summary>
    private static DateOnly? TryParseDicomDate(string value)
    {
        return DateOnly.TryParseExact(value, "yyyyMMdd", out DateOnly parsed) ? parsed : null;
    }

    /// <summary>
    /// Empty or non-numeric text yields null, which keeps an unknown count distinct from a real
    /// zero.
    /// </summary>
    private static int? TryParseInt(string value)
    {
        return int.TryParse(value, out int parsed) ? parsed : null;
    }
}
