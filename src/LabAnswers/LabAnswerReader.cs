/*
 * Loads stored answer sets, either for a list of order-line ids or for a whole order, and maps
 * each row with ToSetDto. Both queries include details so that each row's Answers collection is
 * available to map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;

namespace Melteria.MiniEmr.LabAnswers;

/// <summary>
/// Reads the answers submitted against an order's lab lines.
/// </summary>
public class LabAnswerReader : ILabAnswerReader, ITransientDependency
{
    private readonly IRepository<OrderServiceLabAnswersEntity, Guid> _repository;

    public LabAnswerReader(IRepository<OrderServiceLabAnswersEntity, Guid> repository)
    {
        _repository = repository;
    }

    public async Task<List<LabAnswerSetDto>> GetByOrderServiceIdsAsync(
        IReadOnlyCollection<Guid> orderServiceIds)
    {
        // An empty id list returns without querying the repository.
        if (orderServiceIds.Count == 0)
        {
            return new List<LabAnswerSetDto>();
        }

        var ids = orderServiceIds.ToList();
        // includeDetails loads the Answers that ToSetDto projects; each returned row becomes one
        // DTO, in repository order.
        var rows = await _repository.GetListAsync(x => ids.Contains(x.OrderServiceId), includeDetails: true);
        return rows.Select(x => x.ToSetDto()).ToList();
    }

    public async Task<List<LabAnswerSetDto>> GetByOrderIdAsync(Guid orderId)
    {
        // An order with no stored answers yields an empty list.
        var rows = await _repository.GetListAsync(x => x.OrderId == orderId, includeDetails: true);
        return rows.Select(x => x.ToSetDto()).ToList();
    }
}
