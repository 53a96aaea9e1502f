/*
 * Builds the patient-record view of a lab order line: its status and order-error fields, the paid
 * flag, and its result versions. These are split into one current version with its values and the
 * remaining versions, newest first, without values. When canSeeResults is false, versions is never
 * read. The DTO is then marked locked, with no current version and an empty history.
 */
using Melteria.MiniEmr.PatientVault;
using Volo.Abp;

namespace Melteria.MiniEmr.LabResults;

/// <summary>
/// Application-side DTO mapper for lab result vault aggregates.
/// </summary>
public static class LabResultVaultMapper
{
    public static LabResultVersionEntity? SelectCurrent(IEnumerable<LabResultVersionEntity> versions)
    {
        // The sequence is materialised once because it is enumerated twice.
        var list = versions.ToList();
        // This takes the highest-numbered IsCurrent version, or the highest overall if none is
        // flagged. For example, versions 1, 2, 3 with only 2 current give 2, none current gives 3,
        // and empty input gives null.
        return list.Where(x => x.IsCurrent).OrderByDescending(x => x.Version).FirstOrDefault()
               ?? list.OrderByDescending(x => x.Version).FirstOrDefault();
    }

    public static VaultLabResultDto ToVaultLabResultDto(
        this LabOrderLineEntity source,
        bool isPaid,
        bool canSeeResults,
        IEnumerable<LabResultVersionEntity> versions)
    {
        if (!canSeeResults)
        {
            return new VaultLabResultDto(
                source.Status.ToString(),
                source.StatusName,
                source.GtsStatusName,
                source.StatusReason,
                source.StatusAt,
                source.Barcode,
                source.OrderError.ToString(),
                source.OrderErrorReason,
                isPaid,
                true,
                null,
                new List<VaultLabResultVersionDto>());
        }

        var list = versions.ToList();
        var current = SelectCurrent(list);
        // Other versions are excluded from current by reference, so every remaining version,
        // including any other IsCurrent one, goes into the history list.
        return new VaultLabResultDto(
            source.Status.ToString(),
            source.StatusName,
            source.GtsStatusName,
            source.StatusReason,
            source.StatusAt,
            source.Barcode,
            source.OrderError.ToString(),
            source.OrderErrorReason,
            isPaid,
            false,
            current?.ToVaultLabResultVersionDto(true),
            list.Where(x => x != current)
                .OrderByDescending(x => x.Version)
                .Select(x => x.ToVaultLabResultVersionDto(false))
                .ToList());
    }

    private static readonly string[] CriticalFlags = ["HH", "LL"];
    private static readonly string[] AbnormalFlags = ["H", "L"];

    private static VaultLabResultVersionDto ToVaultLabResultVersionDto(
        this LabResultVersionEntity source,
        bool includeValues)
    {
        // Report files are exposed only as whether ReportFileId is set, and values are included
        // only on request, ordered by SortOrder.
        return new VaultLabResultVersionDto(
            source.Version,
            source.IsCurrent,
            source.IsCorrection,
            source.ReceivedAt,
            source.SupersededAt,
            source.ReportFileId.HasValue,
            source.HasCritical,
            includeValues
                ? source.Values.OrderBy(x => x.SortOrder).Select(x => x.ToVaultLabValueDto()).ToList()
                : new List<VaultLabValueDto>());
    }

    private static VaultLabValueDto ToVaultLabValueDto(this LabResultValueObject source)
    {
        // The flag is trimmed and upper-cased before matching, so " hh" counts as critical while
        // the raw Flag is passed through unchanged.
        var flag = source.Flag?.Trim().ToUpperInvariant();

        // The two booleans never both hold: HH or LL gives critical only, H or L abnormal only,
        // and any other or null flag gives neither.
        return new VaultLabValueDto(
            source.Code,
            source.Name,
            source.Value,
            source.Unit,
            source.Range,
            source.Flag,
            flag != null && CriticalFlags.Contains(flag),
            flag != null && AbnormalFlags.Contains(flag));
    }
}
