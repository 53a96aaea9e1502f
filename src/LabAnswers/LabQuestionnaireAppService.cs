/*
 * Serves lab questionnaires for ordered services and stores the answers given for one order
 * service. GetQuestionnaireAsync gets question definitions from the question source and prefills
 * chronic questions from the patient's stored chronic answers. GetAnswersAsync reads saved answers
 * back through the answer reader. UpdateAnswersAsync loads the order service and validates the
 * input against that service's questions and the patient's resolved gender. It then persists the
 * answers and publishes a local change event, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.MiniEmr.Localization;
using Melteria.Ris.OrderService;
using Melteria.Shared.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.EventBus.Local;

namespace Melteria.MiniEmr.LabAnswers;

public class LabQuestionnaireAppService : MiniEmrAppService, ILabQuestionnaireAppService
{
    private readonly ILabQuestionSource _questionSource;
    private readonly IRepository<PatientChronicAnswerEntity, Guid> _chronicRepository;
    private readonly IRepository<OrderServiceEntity, Guid> _orderServiceRepository;
    private readonly LabPatientGenderResolver _genderResolver;
    private readonly LabAnswerRecorder _recorder;
    private readonly IStringLocalizer<MiniEmrResource> _localizer;
    private readonly ILocalEventBus _localEventBus;
    private readonly ILabAnswerReader _answerReader;

    public LabQuestionnaireAppService(
        ILabQuestionSource questionSource,
        IRepository<PatientChronicAnswerEntity, Guid> chronicRepository,
        IRepository<OrderServiceEntity, Guid> orderServiceRepository,
        LabPatientGenderResolver genderResolver,
        LabAnswerRecorder recorder,
        IStringLocalizer<MiniEmrResource> localizer,
        ILocalEventBus localEventBus,
        ILabAnswerReader answerReader)
    {
        _questionSource = questionSource;
        _chronicRepository = chronicRepository;
        _orderServiceRepository = orderServiceRepository;
        _genderResolver = genderResolver;
        _recorder = recorder;
        _localizer = localizer;
        _localEventBus = localEventBus;
        _answerReader = answerReader;
    }

    public async Task<ResultDto<List<LabServiceQuestionnaireDto>>> GetQuestionnaireAsync(
        Guid? patientId,
        List<Guid> serviceIds)
    {
        // Null counts as empty and duplicates are dropped, so [a, a, b] asks the source for two
        // ids. With no ids the source is never called and an empty list is returned.
        var ids = (serviceIds ?? new List<Guid>()).Distinct().ToList();
        if (ids.Count == 0)
        {
            return Result.Ok(new List<LabServiceQuestionnaireDto>()).ToResultDto();
        }

        var definitions = await _questionSource.GetQuestionsAsync(ids);

        // Only chronic question names are collected, deduplicated across services, so a question
        // shared by two services is looked up once.
        var chronicNames = definitions
            .SelectMany(d => d.Questions)
            .Where(q => q.IsChronic)
            .Select(q => q.Name)
            .Distinct()
            .ToList();

        var prefill = new Dictionary<string, string>(StringComparer.Ordinal);
        // The repository is not queried for a null or Guid.Empty patient id, or when there are no
        // chronic questions.
        if (patientId is { } pid && pid != Guid.Empty && chronicNames.Count > 0)
        {
            var stored = await _chronicRepository.GetListAsync(
                x => x.PatientId == pid && chronicNames.Contains(x.QuestionName));

            foreach (var row in stored)
            {
                // Keys are ordinal and case-sensitive. If several stored rows share a question
                // name, the last one read wins.
                prefill[row.QuestionName] = row.Value;
            }
        }

        // Definitions without questions are left out. Questions are sorted by SortOrder, and a
        // stored value is passed only to chronic questions, otherwise null.
        var result = definitions
            .Where(d => d.Questions.Count > 0)
            .Select(d => new LabServiceQuestionnaireDto(
                d.ServiceId,
                d.Questions
                    .OrderBy(q => q.SortOrder)
                    .Select(q => LabAnswerMapper.ToDto(
                        q,
                        q.IsChronic && prefill.TryGetValue(q.Name, out var v) ? v : null))
                    .ToList()))
            .ToList();

        return Result.Ok(result).ToResultDto();
    }

    [Authorize("MiniEmr.LabAnswers.Edit")]
    public async Task<ResultDto<List<LabAnswerDto>>> GetAnswersAsync(Guid orderServiceId)
    {
        // Answer sets for the single id are flattened into one list, which is empty when none
        // exist.
        var answerSets = await _answerReader.GetByOrderServiceIdsAsync(new[] { orderServiceId });
        return Result.Ok(answerSets.SelectMany(x => x.Answers).ToList()).ToResultDto();
    }

    [Authorize("MiniEmr.LabAnswers.Edit")]
    public async Task<ResultDto> UpdateAnswersAsync(Guid orderServiceId, UpdateLabAnswersDto input)
    {
        var orderService = await _orderServiceRepository.FindAsync(x => x.Id == orderServiceId);
        if (orderService == null)
            return Result.Fail(_localizer["MiniEmr:LabAnswers:OrderServiceNotFound"]).ToResultDto();

        var serviceId = orderService.ServiceId;
        var patientId = orderService.Patient.Id;
        var orderId = orderService.Order.OrderId;

        // Only this order service's service id is requested, and the result is filtered again by
        // ServiceId before its questions are flattened.
        var definitions = await _questionSource.GetQuestionsAsync(new List<Guid> { serviceId });
        var questions = definitions
            .Where(d => d.ServiceId == serviceId)
            .SelectMany(d => d.Questions)
            .ToList();

        var gender = await _genderResolver.ResolveAsync(patientId);
        var evaluation = LabAnswerEvaluator.Evaluate(
            _localizer,
            orderService.ServiceName,
            questions,
            gender,
            input.Answers,
            true);
        // A failed evaluation returns its errors and stops before anything is persisted or
        // published.
        if (evaluation.IsFailed)
            return Result.Fail(evaluation.Errors).ToResultDto();

        // The evaluated value is persisted, not the raw input, as one answer set tied to this
        // order service.
        await _recorder.PersistAsync(orderId, patientId, new List<RecordedLabAnswerSet>
        {
            new RecordedLabAnswerSet(orderServiceId, serviceId, evaluation.Value)
        });

        // The event carries the current tenant and the order, order service, service and patient
        // ids.
        await _localEventBus.PublishAsync(new LabAnswersChangedLocalEvent
        {
            TenantId = CurrentTenant.Id,
            OrderId = orderId,
            OrderServiceId = orderServiceId,
            ServiceId = serviceId,
            PatientId = patientId
        });

        return Result.Ok().ToResultDto();
    }
}
