/*
 * Handles three kinds of lab callbacks, each keyed by OrderServiceId: status updates, result
 * reports and order errors. Each method looks up the order line for that OrderServiceId. When none
 * exists, it creates one from the callback's order, patient and service identifiers and inserts
 * it; otherwise it updates the line. Result reports also fetch the line's previous version, store
 * a new version entity beside the line and publish a LabResultRecordedLocalEvent. Repeats are
 * answered without writing: status and result callbacks by MessageControlId, order errors by an
 * unchanged kind and reason. Every return is Result.Ok.
 */
using Melteria.MiniEmr.LabResults.Args;
using Melteria.MiniEmr.Patients;
using FluentResults;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;
using Volo.Abp.Timing;

namespace Melteria.MiniEmr.LabResults;

/// <summary>
/// Writes GTS callbacks into the MiniEmr lab result vault.
/// </summary>
public class LabResultStore(
    IRepository<LabOrderLineEntity, Guid> lineRepository,
    IRepository<LabResultVersionEntity, Guid> versionRepository,
    IClock clock,
    ILocalEventBus localEventBus,
    ILogger<LabResultStore> logger)
    : ILabResultStore, ITransientDependency
{
    private readonly IRepository<LabOrderLineEntity, Guid> _lineRepository = lineRepository;
    private readonly IRepository<LabResultVersionEntity, Guid> _versionRepository = versionRepository;
    private readonly IClock _clock = clock;
    private readonly ILocalEventBus _localEventBus = localEventBus;
    private readonly ILogger<LabResultStore> _logger = logger;

    public async Task<Result> RecordStatusAsync(LabStatusArgs args)
    {
        Check.NotNull(args, nameof(args));

        var line = await _lineRepository.FindAsync(x => x.OrderServiceId == args.OrderServiceId);
        // A status callback is skipped as a repeat only if a line already exists and its
        // StatusHistory holds the same non-blank MessageControlId. A blank id is never treated as
        // a duplicate.
        if (line != null &&
            !string.IsNullOrWhiteSpace(args.MessageControlId) &&
            line.StatusHistory.Any(h => h.MessageControlId == args.MessageControlId))
        {
            return Result.Ok();
        }

        var now = _clock.Now;

        if (line == null)
        {
            line = LabOrderLineEntity.Create(new CreateLabOrderLineArgs
            {
                Id = Guid.NewGuid(),
                OrderId = args.OrderId,
                OrderServiceId = args.OrderServiceId,
                PatientId = args.PatientId,
                ServiceId = args.ServiceId,
                OrderCode = args.OrderCode,
                PatientCode = args.PatientCode,
            });
            // The first status is applied before the insert, so the new line is stored together
            // with it in one write.
            line.ApplyStatus(ToStatusUpdateArgs(args), now);
            await _lineRepository.InsertAsync(line);
            return Result.Ok();
        }

        line.ApplyStatus(ToStatusUpdateArgs(args), now);
        await _lineRepository.UpdateAsync(line);
        return Result.Ok();
    }

    public async Task<Result> RecordResultAsync(LabResultArgs args)
    {
        Check.NotNull(args, nameof(args));

        // Result duplicates are checked against stored versions rather than the line. A blank
        // MessageControlId skips the check, so such a message always adds a version.
        if (!string.IsNullOrWhiteSpace(args.MessageControlId))
        {
            var existing = await _versionRepository.FindAsync(x => x.MessageControlId == args.MessageControlId);
            if (existing != null) return Result.Ok();
        }

        var line = await _lineRepository.FindAsync(x => x.OrderServiceId == args.OrderServiceId);
        // This is captured before ??= replaces the null, because it later decides between insert
        // and update.
        var isNewLine = line == null;
        line ??= LabOrderLineEntity.Create(new CreateLabOrderLineArgs
        {
            Id = Guid.NewGuid(),
            OrderId = args.OrderId,
            OrderServiceId = args.OrderServiceId,
            PatientId = args.PatientId,
            ServiceId = args.ServiceId,
            OrderCode = args.OrderCode,
            PatientCode = args.PatientCode,
        });

        LabResultVersionEntity? previous = null;
        // With CurrentVersion 0, previous stays null and no query runs. Otherwise the version
        // flagged IsCurrent is preferred, and the version whose number equals CurrentVersion is
        // the fallback.
        if (line.CurrentVersion > 0)
        {
            previous = await _versionRepository.FindAsync(
                x => x.OrderServiceId == args.OrderServiceId && x.IsCurrent);
        }

        if (previous == null && line.CurrentVersion > 0)
        {
            previous = await _versionRepository.FindAsync(
                x => x.OrderServiceId == args.OrderServiceId && x.Version == line.CurrentVersion);
        }

        // A re-issue without the correction flag is only logged; the version is still added.
        if (!args.IsCorrection && previous != null)
            _logger.LogWarning(
                "Lab result for order service {OrderServiceId} was re-issued without a correction flag",
                args.OrderServiceId);

        // A null Values list yields a version with no values and HasCritical false.
        var valueArgs = args.Values ?? [];
        var values = valueArgs
            .Select(v => LabResultValueObject.Create(
                v.SortOrder, v.Code, v.Name, v.Value, v.Unit, v.Range, v.Flag,
                v.ResultStatus, v.ValidatedAt, v.Validator))
            .ToList();

        var now = _clock.Now;
        // HasCritical is true if any raw flag equals HH or LL ignoring case, compared without
        // trimming. For example, flags ["H", "ll"] give true and ["H", "L"] give false.
        var version = line.AddResultVersion(new CreateLabResultVersionArgs
        {
            Id = Guid.NewGuid(),
            IsCorrection = args.IsCorrection,
            MessageControlId = args.MessageControlId,
            ReportFileId = args.ReportFileId,
            ReportFileName = args.ReportFileName,
            ResultStatus = args.ResultStatus,
            ReceivedAt = args.ReceivedAt,
            HasCritical = valueArgs.Any(v => IsCritical(v.Flag)),
            Values = values,
        }, previous, now);

        // This runs for every recorded result, corrections included, before the line is saved.
        line.EnsureResultCompleted(now);
        if (isNewLine) await _lineRepository.InsertAsync(line);
        else await _lineRepository.UpdateAsync(line);
        await _versionRepository.InsertAsync(version);

        // The event is published after both writes are issued. It carries the new version's Id,
        // number, correction and critical flags along with the line's identifiers.
        await _localEventBus.PublishAsync(new LabResultRecordedLocalEvent
        {
            TenantId = line.TenantId,
            OrderId = line.OrderId,
            OrderServiceId = line.OrderServiceId,
            ServiceId = line.ServiceId,
            PatientId = line.PatientId,
            LabOrderLineId = line.Id,
            LabResultVersionId = version.Id,
            Version = version.Version,
            IsCorrection = version.IsCorrection,
            HasCritical = version.HasCritical,
        });

        return Result.Ok();
    }

    public async Task<Result> RecordOrderErrorAsync(LabOrderErrorArgs args)
    {
        Check.NotNull(args, nameof(args));

        var line = await _lineRepository.FindAsync(x => x.OrderServiceId == args.OrderServiceId);
        var now = _clock.Now;

        if (line == null)
        {
            line = LabOrderLineEntity.Create(new CreateLabOrderLineArgs
            {
                Id = Guid.NewGuid(),
                OrderId = args.OrderId,
                OrderServiceId = args.OrderServiceId,
                PatientId = args.PatientId,
                ServiceId = args.ServiceId,
                OrderCode = args.OrderCode,
                PatientCode = args.PatientCode,
            });
            // OccurredAt falls back to the clock time when the callback has none.
            line.SetOrderError(args.Kind, args.Reason, args.OccurredAt ?? now);
            await _lineRepository.InsertAsync(line);
            return Result.Ok();
        }

        // An existing line whose error kind and reason already match, with the reason compared
        // case-sensitively, is left as is, so a repeated error callback does not rewrite its
        // timestamp. A new line never reaches this check.
        if (line.OrderError == args.Kind &&
            string.Equals(line.OrderErrorReason, args.Reason, StringComparison.Ordinal))
            return Result.Ok();

        line.SetOrderError(args.Kind, args.Reason, args.OccurredAt ?? now);
        await _lineRepository.UpdateAsync(line);
        return Result.Ok();
    }

    /// <summary>
    /// Only status and sample fields are copied. The order and patient identifiers are used just
    /// when creating the line.
    /// </summary>
    private static LabStatusUpdateArgs ToStatusUpdateArgs(LabStatusArgs args) =>
        new()
        {
            Status = args.Status,
            StatusName = args.StatusName,
            GtsStatusCode = args.GtsStatusCode,
            GtsStatusName = args.GtsStatusName,
            StatusReason = args.StatusReason,
            StatusAt = args.StatusAt,
            Barcode = args.Barcode,
            SampleType = args.SampleType,
            CollectedAt = args.CollectedAt,
            Collector = args.Collector,
            MessageControlId = args.MessageControlId,
        };

    /// <summary>
    /// A null flag gives false. Only HH and LL, in any case, count as critical here.
    /// </summary>
    private static bool IsCritical(string? flag) =>
        string.Equals(flag, "HH", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(flag, "LL", StringComparison.OrdinalIgnoreCase);
}
