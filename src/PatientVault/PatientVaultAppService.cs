/*
 * Serves a read-only patient record. The header comes from the patient service, and visits are
 * read one page at a time, then filled in with worklist items, lab answers and lab results fetched
 * for that page's services. The enforced branch is looked up once per call and passed to the lab
 * result reader and to the mapper. The mapper hides the details of visits outside that branch but
 * still returns them. Each helper returns a map keyed by order service id.
 */
using FluentResults;
using Melteria.MiniEmr.Localization;
using Melteria.MiniEmr.LabAnswers;
using Melteria.MiniEmr.LabResults;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Melteria.Shared.Common;
using Melteria.UserManagement.Patient;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Features;

namespace Melteria.MiniEmr.PatientVault;

/// <summary>
/// Callers need the MiniEmr.Vault permission and the MiniEmr.Enable feature on; both apply to every
/// method of the class.
/// </summary>
[Authorize("MiniEmr.Vault")]
[RequiresFeature("MiniEmr.Enable")]
public class PatientVaultAppService : ApplicationService, IPatientVaultAppService
{
    private readonly IRepository<OrderEntity, Guid> _orderRepository;
    private readonly IRepository<OrderServiceEntity, Guid> _orderServiceRepository;
    private readonly ILabAnswerReader _labAnswerReader;
    private readonly ILabResultVaultReader _labResultVaultReader;
    private readonly IVaultBranchScope _branchScope;

    public PatientVaultAppService(
        IRepository<OrderEntity, Guid> orderRepository,
        IRepository<OrderServiceEntity, Guid> orderServiceRepository,
        ILabAnswerReader labAnswerReader,
        ILabResultVaultReader labResultVaultReader,
        IVaultBranchScope branchScope)
    {
        _orderRepository = orderRepository;
        _orderServiceRepository = orderServiceRepository;
        _labAnswerReader = labAnswerReader;
        _labResultVaultReader = labResultVaultReader;
        _branchScope = branchScope;
        LocalizationResource = typeof(MiniEmrResource);
    }

    public async Task<ResultDto<VaultPatientHeaderDto>> GetHeaderAsync(Guid patientId)
    {
        // The patient service is resolved on demand rather than injected, so it is created only
        // when the header is requested.
        var patientAppService = LazyServiceProvider.LazyGetRequiredService<IPatientAppService>();
        var patient = await patientAppService.GetAsync(patientId);

        return Result.Ok(patient.ToVaultHeaderDto()).ToResultDto();
    }

    public async Task<ResultDto<PagedResultDto<VaultVisitDto>>> GetVisitsAsync(GetVaultVisitsDto input)
    {
        // Null when the caller is not bound to a branch; otherwise, the branch whose visits stay
        // unredacted.
        var enforcedBranchId = await _branchScope.GetEnforcedBranchIdAsync();
        var queryable = await _orderRepository.WithDetailsAsync(
            x => x.Services,
            x => x.AttachedFiles,
            x => x.MedicalAttachedFiles
        );
        // The count and the page both use only this patient filter, so visits from other branches
        // are counted and returned, with their details hidden later by the mapper.
        var query = queryable.Where(x => x.Patient.Id == input.PatientId);

        var totalCount = await AsyncExecuter.CountAsync(query);
        var skipCount = Math.Max(input.SkipCount, 0);
        // Keeps page bounds in range: a negative skip becomes 0, a page size of 0 becomes 1, and
        // 5000 becomes 1000.
        var maxResultCount = Math.Clamp(input.MaxResultCount, 1, 1000);

        // Id breaks ties between visits with the same date, so consecutive pages neither overlap
        // nor skip a visit.
        var orders = await AsyncExecuter.ToListAsync(
            query
                .OrderByDescending(x => x.OrderDate)
                .ThenByDescending(x => x.Id)
                .Skip(skipCount)
                .Take(maxResultCount)
        );

        // Details for other-branch visits are still fetched here and are then discarded by the
        // mapper.
        var worklistItemsByServiceId = await GetWorklistItemsByServiceIdAsync(orders);
        var labAnswersByServiceId = await GetLabAnswersByServiceIdAsync(orders);
        var labResultsByServiceId = await _labResultVaultReader.GetByOrdersAsync(orders, enforcedBranchId);

        var items = orders.Select(x => x.ToVaultVisitDto(
            enforcedBranchId,
            worklistItemsByServiceId,
            labAnswersByServiceId,
            labResultsByServiceId)).ToList();
        return Result.Ok(new PagedResultDto<VaultVisitDto>(totalCount, items)).ToResultDto();
    }

    private async Task<IReadOnlyDictionary<Guid, IReadOnlyCollection<OrderServiceWorklistValueObject>>> GetWorklistItemsByServiceIdAsync(
        IReadOnlyCollection<OrderEntity> orders)
    {
        var orderServiceIds = orders
            .SelectMany(x => x.Services)
            .Select(x => x.OrderServiceId)
            .Distinct()
            .ToList();
        if (orderServiceIds.Count == 0)
        {
            return new Dictionary<Guid, IReadOnlyCollection<OrderServiceWorklistValueObject>>();
        }

        var queryable = await _orderServiceRepository.WithDetailsAsync(
            x => x.WorklistItems
        );
        var orderServices = await AsyncExecuter.ToListAsync(
            queryable.Where(x => orderServiceIds.Contains(x.Id))
        );

        // Grouping by Id gives one key per order service, listing its worklist items; a service
        // without items maps to an empty list.
        return orderServices
            .GroupBy(x => x.Id)
            .ToDictionary(
                x => x.Key,
                x => (IReadOnlyCollection<OrderServiceWorklistValueObject>)x
                    .SelectMany(y => y.WorklistItems)
                    .ToList()
            );
    }

    private async Task<IReadOnlyDictionary<Guid, IReadOnlyCollection<LabAnswerDto>>> GetLabAnswersByServiceIdAsync(
        IReadOnlyCollection<OrderEntity> orders)
    {
        var orderServiceIds = orders
            .SelectMany(x => x.Services)
            .Select(x => x.OrderServiceId)
            .Distinct()
            .ToList();
        if (orderServiceIds.Count == 0)
        {
            return new Dictionary<Guid, IReadOnlyCollection<LabAnswerDto>>();
        }

        var answerSets = await _labAnswerReader.GetByOrderServiceIdsAsync(orderServiceIds);

        // A service can have several answer sets, and their answers are merged into one list; for
        // example, sets of 2 and 3 answers give 5.
        return answerSets
            .GroupBy(x => x.OrderServiceId)
            .ToDictionary(
                x => x.Key,
                x => (IReadOnlyCollection<LabAnswerDto>)x
                    .SelectMany(y => y.Answers)
                    .ToList()
            );
    }
}
