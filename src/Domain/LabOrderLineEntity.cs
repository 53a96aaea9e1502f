/*
 * One ordered lab service as the lab reports it: its status with the history of status messages,
 * its sample, its order error and the number of its current result version.
 */
using Melteria.MiniEmr.Enums;
using Melteria.MiniEmr.LabResults.Args;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.MiniEmr.LabResults;

/// <summary>
/// Unlike OrderServiceLabAnswersEntity, it implements IMultiTenant, so the stub repository fills
/// TenantId from the current tenant on insert when it is null.
/// </summary>
public class LabOrderLineEntity : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; private set; }
    public Guid OrderId { get; private set; }
    public Guid OrderServiceId { get; private set; }
    public Guid PatientId { get; private set; }
    public Guid ServiceId { get; private set; }
    public string? OrderCode { get; private set; }
    public string? PatientCode { get; private set; }

    public LabOrderLineStatusEnum Status { get; private set; }
    public string? StatusName { get; private set; }
    public string? GtsStatusCode { get; private set; }
    public string? GtsStatusName { get; private set; }
    public string? StatusReason { get; private set; }
    public DateTime? StatusAt { get; private set; }
    public string? Barcode { get; private set; }
    public string? SampleType { get; private set; }
    public DateTime? CollectedAt { get; private set; }
    public string? Collector { get; private set; }
    /// <summary>
    /// ApplyStatus adds one entry per status message; nothing here removes entries.
    /// </summary>
    public List<LabStatusHistoryValueObject> StatusHistory { get; private set; } = [];

    /// <summary>
    /// Stays None until SetOrderError is called.
    /// </summary>
    public LabOrderErrorKindEnum OrderError { get; private set; }
    public string? OrderErrorReason { get; private set; }
    public DateTime? OrderErrorAt { get; private set; }

    /// <summary>
    /// 0 until the first result arrives. AddResultVersion increments it before numbering, so the
    /// first version is 1.
    /// </summary>
    public int CurrentVersion { get; private set; }

    public static LabOrderLineEntity Create(CreateLabOrderLineArgs args)
    {
        return new LabOrderLineEntity
        {
            Id = args.Id,
            OrderId = args.OrderId,
            OrderServiceId = args.OrderServiceId,
            PatientId = args.PatientId,
            ServiceId = args.ServiceId,
            OrderCode = args.OrderCode,
            PatientCode = args.PatientCode,
            Status = LabOrderLineStatusEnum.Created,
        };
    }

    /// <summary>
    /// Sets the status fields, keeps the sample fields a message leaves out, and records the message.
    /// </summary>
    public void ApplyStatus(LabStatusUpdateArgs args, DateTime now)
    {
        Status = args.Status;
        StatusName = args.StatusName;
        GtsStatusCode = args.GtsStatusCode;
        GtsStatusName = args.GtsStatusName;
        StatusReason = args.StatusReason;
        // Example: a message without a StatusAt, received at 10:05, gives StatusAt 10:05.
        StatusAt = args.StatusAt ?? now;
        // Example: a first message with barcode "B1" followed by one with no barcode leaves "B1"
        // in place.
        Barcode = args.Barcode ?? Barcode;
        SampleType = args.SampleType ?? SampleType;
        CollectedAt = args.CollectedAt ?? CollectedAt;
        Collector = args.Collector ?? Collector;
        // The entry is built from the values just set, so StatusAt is never null here.
        // GtsStatusName and the sample fields are not kept in history, and ReceivedAt is always
        // the time of receipt.
        StatusHistory.Add(new LabStatusHistoryValueObject(
            Status, StatusName, GtsStatusCode, StatusReason, StatusAt.Value, args.MessageControlId, now));
    }

    /// <summary>
    /// Numbers the new version after the current one, makes it current and supersedes the previous one.
    /// </summary>
    public LabResultVersionEntity AddResultVersion(
        CreateLabResultVersionArgs args,
        LabResultVersionEntity? previous,
        DateTime now)
    {
        // The caller passes the version that is current now, or null for a first result. Example:
        // with CurrentVersion 2, the old version 2 is stamped as superseded at now and the new one
        // becomes 3.
        previous?.Supersede(now);
        CurrentVersion++;
        // The new version takes the line's Id, OrderServiceId and TenantId. It is only returned;
        // storing it, and saving the superseded previous version, happen outside this method.
        return new LabResultVersionEntity(Id, OrderServiceId, TenantId, CurrentVersion, args, now);
    }

    /// <summary>
    /// Calling this again has no effect: a line that is already Completed keeps its StatusAt.
    /// Otherwise StatusAt becomes now, and no history entry is added.
    /// </summary>
    public void EnsureResultCompleted(DateTime now)
    {
        if (Status == LabOrderLineStatusEnum.Completed)
        {
            return;
        }

        Status = LabOrderLineStatusEnum.Completed;
        StatusAt = now;
    }

    /// <summary>
    /// Overwrites any earlier error and leaves Status unchanged.
    /// </summary>
    public void SetOrderError(LabOrderErrorKindEnum kind, string? reason, DateTime at)
    {
        OrderError = kind;
        OrderErrorReason = reason;
        OrderErrorAt = at;
    }
}

public sealed record LabStatusHistoryValueObject(
    LabOrderLineStatusEnum Status,
    string? StatusName,
    string? GtsStatusCode,
    string? StatusReason,
    DateTime StatusAt,
    string? MessageControlId,
    DateTime ReceivedAt
);
