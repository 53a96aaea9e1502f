/*
 * Decides whether lab results for each ordered service may be shown, by combining a per-order paid
 * flag from the money ledger with a permission check. GetPaidByOrderIdAsync loads remaining
 * amounts for a batch of order ids in one query and maps every requested id to paid or unpaid.
 * CanViewUnpaidAsync asks the authorization service for the unpaid-view permission. Callers pass
 * both results into the static CanSeeResults, which needs no database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Ris;
using Melteria.Ris.Enums;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Linq;

namespace Melteria.MiniEmr.LabResults;

/// <summary>
/// Batch paid-state resolver for a visit's ordered services (Lab Results
/// tab). Reads the existing RIS money ledger — never writes — so the
/// tab's paid flag always matches the state every other service surface
/// derives from <c>OrderMoneyEntity.RemainingAmount</c>.
/// </summary>
public class LabResultPaidGate : ILabResultPaidGate, ITransientDependency
{
    private readonly IRepository<OrderMoneyEntity, Guid> _moneyRepository;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    private readonly IAuthorizationService _authorizationService;

    public LabResultPaidGate(
        IRepository<OrderMoneyEntity, Guid> moneyRepository,
        IAsyncQueryableExecuter asyncExecuter,
        IAuthorizationService authorizationService)
    {
        _moneyRepository = moneyRepository;
        _asyncExecuter = asyncExecuter;
        _authorizationService = authorizationService;
    }

    /// <summary>
    /// A remaining amount at-or-below zero means paid; no remaining amount
    /// recorded means unpaid.
    /// </summary>
    public static bool IsPaid(decimal? remainingAmount) =>
        remainingAmount.HasValue && remainingAmount.Value <= 0;

    /// <summary>
    /// Per-service paid rule (pure, no DB). A line reads as paid only when
    /// its visit is paid AND its status is not
    /// <see cref="OrderServiceStatusEnum.PendingPayment"/>.
    /// </summary>
    public static bool IsLinePaid(OrderServiceStatusEnum orderServiceStatus, bool visitPaid) =>
        visitPaid && orderServiceStatus != OrderServiceStatusEnum.PendingPayment;

    /// <summary>
    /// Authoritative per-service gate (pure, no DB): whether a line's
    /// results may be displayed. A paid line is always viewable; an unpaid
    /// line is viewable solely for identities granted
    /// <c>MiniEmr.LabResults.ViewUnpaid</c>.
    /// </summary>
    public static bool CanSeeResults(
        OrderServiceStatusEnum orderServiceStatus,
        bool visitPaid,
        bool canViewUnpaid) =>
        canViewUnpaid || IsLinePaid(orderServiceStatus, visitPaid);

    /// <inheritdoc />
    /// <remarks>Orders with no resolved ledger row count as unpaid.</remarks>
    public async Task<IReadOnlyDictionary<Guid, bool>> GetPaidByOrderIdAsync(
        IReadOnlyCollection<Guid> orderIds)
    {
        // Duplicates are removed so ToDictionary cannot throw on a repeated key.
        var ids = orderIds.Distinct().ToList();
        // An empty request returns an empty map without querying the ledger.
        if (ids.Count == 0)
        {
            return new Dictionary<Guid, bool>();
        }

        var moneyQueryable = await _moneyRepository.GetQueryableAsync();
        // Only order id and remaining amount are projected, and an order may match several ledger
        // rows.
        var moneyRows = await _asyncExecuter.ToListAsync(
            moneyQueryable
                .Where(x => ids.Contains(x.OrderId))
                .Select(x => new { x.OrderId, x.RemainingAmount }));

        // The lookup groups all amounts per order. A row with no RemainingAmount yields null,
        // which IsPaid treats as unpaid.
        var remainingByOrderId = moneyRows.ToLookup(
            x => x.OrderId,
            x => x.RemainingAmount?.Amount);

        // The lookup indexer gives an empty sequence for ids with no rows, so Any makes them
        // unpaid. Otherwise every row must be at or below zero: rows of 0 and 15 give unpaid,
        // while rows of 0 and -5 give paid.
        return ids.ToDictionary(
            id => id,
            id => remainingByOrderId[id].Any() &&
                  remainingByOrderId[id].All(IsPaid));
    }

    /// <inheritdoc />
    public Task<bool> CanViewUnpaidAsync() =>
        _authorizationService.IsGrantedAsync("MiniEmr.LabResults.ViewUnpaid");
}
