/*
 * Builds, for a set of orders, a dictionary of lab result DTOs keyed by order service id. It
 * checks the lab-results permission, drops orders from other branches, maps each service to its
 * order, and loads the lab lines for those services. It then asks the paid gate which orders are
 * paid and whether unpaid results may be seen. Versions are fetched in one query, only for lines
 * that will be revealed. Each service's first line goes to the mapper with its paid and entitled
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Melteria.Ris.Order;
using Melteria.MiniEmr.PatientVault;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Melteria.MiniEmr.LabResults;

/// <summary>
/// Lab projection for patient-vault (order) detail.
/// </summary>
public class LabResultVaultReader : ILabResultVaultReader, ITransientDependency
{
    private readonly IRepository<LabOrderLineEntity, Guid> _lineRepository;
    private readonly IRepository<LabResultVersionEntity, Guid> _versionRepository;
    private readonly ILabResultPaidGate _paidGate;
    private readonly IAuthorizationService _authorizationService;

    public LabResultVaultReader(
        IRepository<LabOrderLineEntity, Guid> lineRepository,
        IRepository<LabResultVersionEntity, Guid> versionRepository,
        ILabResultPaidGate paidGate,
        IAuthorizationService authorizationService)
    {
        _lineRepository = lineRepository;
        _versionRepository = versionRepository;
        _paidGate = paidGate;
        _authorizationService = authorizationService;
    }

    public async Task<IReadOnlyDictionary<Guid, VaultLabResultDto>> GetByOrdersAsync(
        IReadOnlyCollection<OrderEntity> orders,
        Guid? enforcedBranchId)
    {
        // Without the grant an empty dictionary is returned rather than an error, so the caller
        // simply shows no lab data.
        var canView = await _authorizationService.IsGrantedAsync("MiniEmr.LabResults");
        var labByOrderId = new Dictionary<Guid, VaultLabResultDto>();
        if (!canView)
        {
            return labByOrderId;
        }

        // Line ↔ order linkage lives inside the order's service value objects (no nav property),
        // so bridge to the lab domain via its natural key: Service.OrderServiceId == LabOrderLineEntity.OrderServiceId.
        var relevantOrders = orders
            .Where(x => !PatientVaultMapper.IsOtherBranch(x, enforcedBranchId));
        // If a service id appears under several orders, only the first entry is kept, so each
        // service maps to exactly one order id and status.
        var orderIdByServiceId = relevantOrders
            .SelectMany(x => x.Services.Select(s => new { s.OrderServiceId, OrderId = x.Id, s.Status }))
            .GroupBy(x => x.OrderServiceId)
            .ToDictionary(x => x.Key, x => x.First());

        if (orderIdByServiceId.Count == 0)
        {
            return labByOrderId;
        }

        var orderServiceIds = orderIdByServiceId.Keys.ToList();
        var lines = (await _lineRepository.GetListAsync(x => orderServiceIds.Contains(x.OrderServiceId)))
            .Where(x => orderIdByServiceId.ContainsKey(x.OrderServiceId))
            .ToList();

        if (lines.Count == 0)
        {
            return labByOrderId;
        }

        // Payment is looked up once per distinct order; an order missing from the returned map
        // counts as unpaid (see TryGetValue below).
        var paidByOrderId = await _paidGate.GetPaidByOrderIdAsync(
            lines.Select(x => orderIdByServiceId[x.OrderServiceId].OrderId).Distinct().ToList());
        var canViewUnpaid = await _paidGate.CanViewUnpaidAsync();

        // Shared by the visibility filter and the final mapping, so both judge payment the same
        // way: service status combined with the order's paid flag.
        bool IsPaid(LabOrderLineEntity line)
        {
            var service = orderIdByServiceId[line.OrderServiceId];
            var orderPaid = paidByOrderId.TryGetValue(service.OrderId, out var isPaid) && isPaid;
            return LabResultPaidGate.IsLinePaid(service.Status, orderPaid);
        }

        // Only load bodies for lines the mapper will actually reveal (paid, or unpaid + visibility grant).
        var visibleLineIds = lines
            .Where(line => canViewUnpaid || IsPaid(line))
            .Select(x => x.Id)
            .ToList();

        // An empty id list skips the query entirely; the true argument asks the ABP repository to
        // include details.
        var versions = visibleLineIds.Count == 0
            ? new List<LabResultVersionEntity>()
            : await _versionRepository.GetListAsync(x => visibleLineIds.Contains(x.LabOrderLineId), true);

        var versionsByLineId = versions.ToLookup(x => x.LabOrderLineId);

        // When several lines share a service only the first is mapped. A lookup on a line with no
        // versions yields an empty sequence, not an error.
        return lines
            .GroupBy(x => x.OrderServiceId)
            .Select(x => x.First())
            .ToDictionary(
                x => x.OrderServiceId,
                x =>
                {
                    var paid = IsPaid(x);
                    // Mirrors the visibleLineIds filter, so every entitled line is one whose
                    // versions were loaded.
                    var entitled = paid || canViewUnpaid;
                    return LabResultVaultMapper.ToVaultLabResultDto(
                        x,
                        paid,
                        entitled,
                        entitled ? versionsByLineId[x.Id] : Enumerable.Empty<LabResultVersionEntity>());
                });
    }
}
