/*
 * Runs after an order is submitted: it rechecks the submitted answers and then saves them. Only
 * lines that carry answers are handled, and nothing happens when the MiniEmr feature is off. Each
 * line is evaluated without a patient gender and without requiredness. The first failing line
 * aborts the call before anything is written. PersistAsync then replaces or inserts one answer row
 * per order line, and upserts one long-term answer row per patient and question name from the
 * chronic answers. PersistAsync is public and can also be called directly with already-evaluated
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.MiniEmr.LabAnswers.Args;
using Melteria.MiniEmr.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Features;
using Volo.Abp.Timing;

namespace Melteria.MiniEmr.LabAnswers;

/// <summary>
/// Post-submit hook: revalidates the submitted answers and persists them, syncing
/// chronic answers into the patient-level table consumed by other modules.
/// </summary>
public class LabAnswerRecorder : ILabAnswerRecorder, ITransientDependency
{
    private readonly IFeatureChecker _featureChecker;
    private readonly ILabQuestionSource _questionSource;
    private readonly IRepository<OrderServiceLabAnswersEntity, Guid> _answersRepository;
    private readonly IRepository<PatientChronicAnswerEntity, Guid> _chronicRepository;
    private readonly IClock _clock;
    private readonly IStringLocalizer<MiniEmrResource> _localizer;

    public LabAnswerRecorder(
        IFeatureChecker featureChecker,
        ILabQuestionSource questionSource,
        IRepository<OrderServiceLabAnswersEntity, Guid> answersRepository,
        IRepository<PatientChronicAnswerEntity, Guid> chronicRepository,
        IClock clock,
        IStringLocalizer<MiniEmrResource> localizer)
    {
        _featureChecker = featureChecker;
        _questionSource = questionSource;
        _answersRepository = answersRepository;
        _chronicRepository = chronicRepository;
        _clock = clock;
        _localizer = localizer;
    }

    public async Task<Result> RecordAsync(Guid orderId, Guid patientId, IReadOnlyList<RecordedLabLineArgs> lines)
    {
        // Lines with null or empty Answers are neither validated nor persisted, so any answers
        // already stored for them stay as they are.
        var withAnswers = lines.Where(l => l.Answers is { Count: > 0 }).ToList();
        if (withAnswers.Count == 0 || !await _featureChecker.IsEnabledAsync("MiniEmr.Enable"))
        {
            return Result.Ok();
        }

        // Definitions are fetched only for services of lines that carry answers, then merged per
        // ServiceId as in the gate.
        var definitions = (await _questionSource.GetQuestionsAsync(withAnswers.Select(l => l.ServiceId).Distinct().ToList()))
            .GroupBy(d => d.ServiceId)
            .ToDictionary(g => g.Key, g => g.SelectMany(d => d.Questions).ToList());

        var snapshots = new List<RecordedLabAnswerSet>();
        foreach (var line in withAnswers)
        {
            definitions.TryGetValue(line.ServiceId, out var questions);

            // Without a gender every question is visible; requiredness is not enforced here.
            var evaluation = LabAnswerEvaluator.Evaluate(
                _localizer,
                line.ServiceName,
                questions ?? new List<LabQuestionDefinition>(),
                null,
                line.Answers,
                enforceRequired: false);

            if (evaluation.IsFailed)
            {
                return Result.Fail(evaluation.Errors);
            }

            // If every answer on a line was blank, the evaluation is an empty list; the set is
            // still added, so PersistAsync clears that line's stored answers.
            snapshots.Add(new RecordedLabAnswerSet(line.OrderServiceId, line.ServiceId, evaluation.Value));
        }

        // Writing starts only after all lines pass, so one invalid line leaves nothing saved by
        // this call.
        await PersistAsync(orderId, patientId, snapshots);
        return Result.Ok();
    }

    public async Task PersistAsync(Guid orderId, Guid patientId, IReadOnlyList<RecordedLabAnswerSet> sets)
    {
        var orderServiceIds = sets.Select(s => s.OrderServiceId).ToList();
        // Expects at most one stored row per OrderServiceId, since ToDictionary throws on a
        // repeat.
        var existing = (await _answersRepository.GetListAsync(x => orderServiceIds.Contains(x.OrderServiceId)))
            .ToDictionary(x => x.OrderServiceId);

        // Chronic answers are collected across all sets, keyed by exact question name, so each
        // name yields one patient row.
        var chronic = new Dictionary<string, (LabAnswerValueObject Answer, Guid OrderServiceId)>(StringComparer.Ordinal);
        var inserts = new List<OrderServiceLabAnswersEntity>();

        foreach (var set in sets)
        {
            if (existing.TryGetValue(set.OrderServiceId, out var entity))
            {
                // An existing row's answers are replaced as a whole, including by an empty list.
                entity.ReplaceAnswers(set.Answers);
                await _answersRepository.UpdateAsync(entity);
            }
            else if (set.Answers.Count > 0)
            {
                // A set with no answers and no stored row creates nothing; new rows are inserted
                // together after the loop.
                inserts.Add(OrderServiceLabAnswersEntity.Create(new CreateOrderServiceLabAnswersArgs
                {
                    Id = Guid.NewGuid(),
                    OrderId = orderId,
                    OrderServiceId = set.OrderServiceId,
                    ServiceId = set.ServiceId,
                    PatientId = patientId,
                    Answers = set.Answers,
                }));
            }

            // The last chronic answer per question wins.
            foreach (var answer in set.Answers.Where(a => a.IsChronic))
            {
                // For example, if two lines both answer chronic "q1", the one later in sets wins,
                // and its OrderServiceId is recorded as the source.
                chronic[answer.QuestionName] = (answer, set.OrderServiceId);
            }
        }

        if (inserts.Count > 0)
        {
            // Updates were already issued one by one inside the loop; inserts go in a single
            // batch.
            await _answersRepository.InsertManyAsync(inserts);
        }

        if (chronic.Count == 0)
        {
            return;
        }

        var chronicNames = chronic.Keys.ToList();
        // Loads only this patient's existing rows for the collected names; a repeated name among
        // them would make ToDictionary throw.
        var stored = (await _chronicRepository.GetListAsync(
                x => x.PatientId == patientId && chronicNames.Contains(x.QuestionName)))
            .ToDictionary(x => x.QuestionName, StringComparer.Ordinal);

        // Read once, so every chronic row written in this call gets the same AnsweredAt.
        var now = _clock.Now;
        foreach (var (name, (answer, orderServiceId)) in chronic)
        {
            // The same args serve both paths: they update an existing row or create a new one.
            var args = new CreatePatientChronicAnswerArgs
            {
                Id = Guid.NewGuid(),
                PatientId = patientId,
                QuestionName = name,
                QuestionTitle = answer.QuestionTitle,
                QuestionType = answer.QuestionType,
                Value = answer.Value,
                SourceOrderServiceId = orderServiceId,
                AnsweredAt = now,
            };

            // Matching is by exact question name for this patient, so one row is kept per patient
            // and question.
            if (stored.TryGetValue(name, out var row))
            {
                row.Update(args);
                await _chronicRepository.UpdateAsync(row);
            }
            else
            {
                await _chronicRepository.InsertAsync(PatientChronicAnswerEntity.Create(args));
            }
        }
    }
}
