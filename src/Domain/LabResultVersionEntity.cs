/*
 * One result report of a lab order line: its number, whether it is current or a correction, its
 * report file and its values. A later version supersedes it.
 */
using Melteria.MiniEmr.LabResults.Args;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.MiniEmr.LabResults;

public class LabResultVersionEntity : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    /// <summary>
    /// Internal, so outside this assembly versions come only from
    /// LabOrderLineEntity.AddResultVersion, which supplies the number and the line's ids.
    /// </summary>
    internal LabResultVersionEntity(
        Guid labOrderLineId,
        Guid orderServiceId,
        Guid? tenantId,
        int version,
        CreateLabResultVersionArgs args,
        DateTime now)
    {
        Id = args.Id;
        LabOrderLineId = labOrderLineId;
        OrderServiceId = orderServiceId;
        TenantId = tenantId;
        Version = version;
        // Every new version starts as current; only Supersede clears this.
        IsCurrent = true;
        IsCorrection = args.IsCorrection;
        MessageControlId = args.MessageControlId;
        ReportFileId = args.ReportFileId;
        ReportFileName = args.ReportFileName;
        ResultStatus = args.ResultStatus;
        // Falls back to the time of recording when the lab sends no time.
        ReceivedAt = args.ReceivedAt ?? now;
        HasCritical = args.HasCritical;
        // A null list becomes empty. Otherwise the argument's list instance is kept, not copied.
        Values = args.Values ?? [];
    }

    public Guid LabOrderLineId { get; private set; }
    public Guid OrderServiceId { get; private set; }
    public Guid? TenantId { get; private set; }
    public int Version { get; private set; }
    public bool IsCurrent { get; private set; }
    public bool IsCorrection { get; private set; }
    public string? MessageControlId { get; private set; }
    public Guid? ReportFileId { get; private set; }
    public string? ReportFileName { get; private set; }
    public string? ResultStatus { get; private set; }
    public DateTime ReceivedAt { get; private set; }
    public DateTime? SupersededAt { get; private set; }
    public bool HasCritical { get; private set; }
    public List<LabResultValueObject> Values { get; private set; }

    /// <summary>
    /// Does not check whether the version is already superseded; calling it again moves
    /// SupersededAt to the later time.
    /// </summary>
    public void Supersede(DateTime now)
    {
        IsCurrent = false;
        SupersededAt = now;
    }
}

public sealed record LabResultValueObject(
    int SortOrder,
    string? Code,
    string? Name,
    string? Value,
    string? Unit,
    string? Range,
    string? Flag,
    string? ResultStatus,
    DateTime? ValidatedAt,
    string? Validator)
{
    public static LabResultValueObject Create(
        int sortOrder,
        string? code,
        string? name,
        string? value,
        string? unit,
        string? range,
        string? flag,
        string? resultStatus,
        DateTime? validatedAt,
        string? validator) =>
        new(sortOrder, code, name, value, unit, range, flag, resultStatus, validatedAt, validator);
}
