/*
 * Serves a clinic vault's lab results in two ways: one call lists an order's lab lines with paid,
 * locked and has-report flags, and the other streams one line's report PDF. Both calls repeat the
 * feature and permission checks in code. They then load the order with its services and throw
 * not-found when the order is in another tenant or outside the caller's enforced branch. Payment
 * comes from the paid gate per order, combined with each service's status, and callers allowed to
 * view unpaid results pass the lock. Report files are found through result versions and fetched
 * from the file service.
 */
using Melteria.MiniEmr.Localization;
using Melteria.MiniEmr.PatientVault;
using Melteria.Ris.Enums;
using Melteria.Ris.Order;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Features;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using AbpExt.FileManagement.Files;

namespace Melteria.MiniEmr.LabResults;

/// <summary>
/// Both policies and the feature must pass before either method runs.
/// </summary>
[Authorize("MiniEmr.Vault")]
[Authorize("MiniEmr.LabResults")]
[RequiresFeature("MiniEmr.Enable")]
public class LabResultReportAppService : ApplicationService, ILabResultReportAppService
{
    private const string PdfContentType = "application/pdf";

    private readonly IRepository<LabOrderLineEntity, Guid> _lineRepository;
    private readonly IRepository<LabResultVersionEntity, Guid> _versionRepository;
    private readonly IRepository<OrderEntity, Guid> _orderRepository;
    private readonly ILabResultPaidGate _paidGate;
    private readonly IVaultBranchScope _branchScope;
    private readonly IAuthorizationService _authorizationService;
    private readonly IFeatureChecker _featureChecker;
    private readonly ICurrentTenant _currentTenant;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly IFilesAppService _filesAppService;
    private readonly IStringLocalizer<MiniEmrResource> _localizer;

    public LabResultReportAppService(
        IRepository<LabOrderLineEntity, Guid> lineRepository,
        IRepository<LabResultVersionEntity, Guid> versionRepository,
        IRepository<OrderEntity, Guid> orderRepository,
        ILabResultPaidGate paidGate,
        IVaultBranchScope branchScope,
        IAuthorizationService authorizationService,
        IFeatureChecker featureChecker,
        ICurrentTenant currentTenant,
        IAsyncQueryableExecuter asyncExecuter,
        IFilesAppService filesAppService,
        IStringLocalizer<MiniEmrResource> localizer)
    {
        _lineRepository = lineRepository;
        _versionRepository = versionRepository;
        _orderRepository = orderRepository;
        _paidGate = paidGate;
        _branchScope = branchScope;
        _authorizationService = authorizationService;
        _featureChecker = featureChecker;
        _currentTenant = currentTenant;
        _asyncExecuter = asyncExecuter;
        _filesAppService = filesAppService;
        _localizer = localizer;

        LocalizationResource = typeof(MiniEmrResource);
    }

    /// <summary>
    /// Returns an empty list when no lab line matches a service on the order; otherwise returns one
    /// DTO per line, oldest first.
    /// </summary>
    public async Task<List<OrderLabLineDto>> GetOrderLabLinesAsync(Guid orderId)
    {
        await _featureChecker.CheckEnabledAsync("MiniEmr.Enable");
        await _authorizationService.CheckAsync("MiniEmr.Vault");
        await _authorizationService.CheckAsync("MiniEmr.LabResults");

        var order = await _asyncExecuter.FirstOrDefaultAsync(
            (await _orderRepository.WithDetailsAsync(x => x.Services))
            .Where(x => x.Id == orderId));

        // A missing order and a tenant mismatch throw the same not-found error.
        if (order is null || order.TenantId != _currentTenant.Id)
            throw new EntityNotFoundException(typeof(OrderEntity), orderId);

        if (PatientVaultMapper.IsOtherBranch(order, await _branchScope.GetEnforcedBranchIdAsync()))
            throw new EntityNotFoundException(typeof(OrderEntity), orderId);

        // OrderServiceId values must be unique within the order, or ToDictionary throws.
        var serviceNames = order.Services.ToDictionary(x => x.OrderServiceId, x => x.ServiceName);

        // Lines whose service is not on the order are dropped, so the later lookups by
        // OrderServiceId in both dictionaries cannot miss.
        var lines = (await _lineRepository.GetListAsync(x => x.OrderId == orderId))
            .Where(x => x.TenantId == _currentTenant.Id && serviceNames.ContainsKey(x.OrderServiceId))
            .ToList();

        if (lines.Count == 0) return new List<OrderLabLineDto>();

        var paid = await _paidGate.GetPaidByOrderIdAsync(new[] { orderId });
        // An order absent from the paid map counts as unpaid, since GetValueOrDefault yields
        // false.
        var visitPaid = paid.GetValueOrDefault(orderId);
        var canViewUnpaid = await _paidGate.CanViewUnpaidAsync();

        var serviceStatuses = order.Services.ToDictionary(x => x.OrderServiceId, x => x.Status);

        var lineIds = lines.Select(x => x.Id).ToList();
        var versions = await _versionRepository.GetListAsync(x => lineIds.Contains(x.LabOrderLineId));
        // A line counts as having a PDF if any of its versions has a report file, not only the
        // current version.
        var pdfLineIds = versions
            .Where(x => x.ReportFileId.HasValue)
            .Select(x => x.LabOrderLineId)
            .ToHashSet();

        return lines
            .OrderBy(x => x.CreationTime)
            .Select(x =>
            {
                var serviceStatus = serviceStatuses[x.OrderServiceId];
                var linePaid = LabResultPaidGate.IsLinePaid(serviceStatus, visitPaid);
                var canSeeResults = LabResultPaidGate.CanSeeResults(serviceStatus, visitPaid, canViewUnpaid);
                // The locked flag is the inverse of canSeeResults. The PDF flag is forced false
                // when the line is locked, so a locked line never advertises a report.
                return new OrderLabLineDto(
                    x.OrderServiceId,
                    serviceNames[x.OrderServiceId],
                    x.Status.ToString(),
                    x.StatusName,
                    x.StatusReason,
                    x.StatusAt,
                    x.OrderError.ToString(),
                    x.OrderErrorReason,
                    linePaid,
                    !canSeeResults,
                    canSeeResults && pdfLineIds.Contains(x.Id));
            })
            .ToList();
    }

    /// <summary>
    /// A null version selects the current version through SelectCurrent; a number selects the
    /// version with exactly that number.
    /// </summary>
    public async Task<IRemoteStreamContent> GetPdfAsync(Guid orderServiceId, int? version)
    {
        await _featureChecker.CheckEnabledAsync("MiniEmr.Enable");
        await _authorizationService.CheckAsync("MiniEmr.Vault");
        await _authorizationService.CheckAsync("MiniEmr.LabResults");

        var line = await _lineRepository.FindAsync(x => x.OrderServiceId == orderServiceId);
        if (line is null || line.TenantId != _currentTenant.Id)
            throw new EntityNotFoundException(typeof(LabOrderLineEntity), orderServiceId);

        var order = await _asyncExecuter.FirstOrDefaultAsync(
            (await _orderRepository.WithDetailsAsync(x => x.Services))
            .Where(x => x.Id == line.OrderId));
        // The order must match the tenant and still contain this service, or the call reports the
        // line as not found.
        if (order is null || order.TenantId != _currentTenant.Id
            || order.Services.All(x => x.OrderServiceId != orderServiceId))
            throw new EntityNotFoundException(typeof(LabOrderLineEntity), orderServiceId);

        if (PatientVaultMapper.IsOtherBranch(order, await _branchScope.GetEnforcedBranchIdAsync()))
            throw new EntityNotFoundException(typeof(LabOrderLineEntity), orderServiceId);

        var paid = await _paidGate.GetPaidByOrderIdAsync(new[] { order.Id });
        // A missing entry and an unpaid entry are treated alike as unpaid.
        var visitPaid = paid.TryGetValue(order.Id, out var foundPaid) && foundPaid;

        var serviceStatus = order.Services.First(x => x.OrderServiceId == orderServiceId).Status;
        // CanViewUnpaidAsync is queried only for an unpaid line because of short-circuiting. An
        // unpaid line without that permission gets a localized authorization error rather than
        // not-found.
        if (!LabResultPaidGate.IsLinePaid(serviceStatus, visitPaid)
            && !await _paidGate.CanViewUnpaidAsync())
            throw new AbpAuthorizationException(_localizer["MiniEmr:LabResults:Unpaid"]);

        // Versions are narrowed again to this service and tenant before one is chosen.
        var versions = (await _versionRepository.GetListAsync(x => x.LabOrderLineId == line.Id))
            .Where(x => x.OrderServiceId == orderServiceId && x.TenantId == _currentTenant.Id)
            .ToList();

        var resultVersion = version.HasValue
            ? versions.FirstOrDefault(x => x.Version == version.Value)
            : LabResultVaultMapper.SelectCurrent(versions);

        // A missing version and a version without a report file both give not-found.
        if (resultVersion?.ReportFileId is null)
            throw new EntityNotFoundException(typeof(LabResultVersionEntity), orderServiceId);

        var file = await _filesAppService.DownloadFileAsync(resultVersion.ReportFileId.Value);
        // With a blank stored name, version 3 downloads as "lab-report-3.pdf".
        var fileName = string.IsNullOrWhiteSpace(resultVersion.ReportFileName)
            ? $"lab-report-{resultVersion.Version}.pdf"
            : resultVersion.ReportFileName;

        // The returned bytes are wrapped in a memory stream, and the content type is always PDF
        // whatever the stored file is.
        return new RemoteStreamContent(new MemoryStream(file.Item2), fileName, PdfContentType);
    }
}
