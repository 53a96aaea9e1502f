/*
 * Checks an order's lab-line answers before submission and returns the first localized failure. It
 * returns Ok at once when there are no lines or the MiniEmr feature is off. Otherwise it loads
 * question definitions for the distinct services and merges them per ServiceId. It resolves the
 * patient's gender only if any question or answer exists. Each line then runs through the
 * evaluator with required questions enforced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentResults;
using Melteria.MiniEmr.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Features;

namespace Melteria.MiniEmr.LabAnswers;

/// <summary>
/// Pre-flight validation of the answers riding on an order's lab lines.
/// </summary>
public class LabAnswerGate : ILabAnswerGate, ITransientDependency
{
    private readonly IFeatureChecker _featureChecker;
    private readonly ILabQuestionSource _questionSource;
    private readonly LabPatientGenderResolver _genderResolver;
    private readonly IStringLocalizer<MiniEmrResource> _localizer;

    public LabAnswerGate(
        IFeatureChecker featureChecker,
        ILabQuestionSource questionSource,
        LabPatientGenderResolver genderResolver,
        IStringLocalizer<MiniEmrResource> localizer)
    {
        _featureChecker = featureChecker;
        _questionSource = questionSource;
        _genderResolver = genderResolver;
        _localizer = localizer;
    }

    public async Task<Result> ValidateAsync(Guid patientId, IReadOnlyList<LabLineArgs> lines)
    {
        // The feature check is skipped for an empty order because the || short-circuits.
        if (lines.Count == 0 || !await _featureChecker.IsEnabledAsync("MiniEmr.Enable"))
        {
            return Result.Ok();
        }

        var serviceIds = lines.Select(l => l.ServiceId).Distinct().ToList();
        // A service can come back in several definition entries; their questions are flattened
        // into one list per ServiceId.
        var definitions = (await _questionSource.GetQuestionsAsync(serviceIds))
            .GroupBy(d => d.ServiceId)
            .ToDictionary(g => g.Key, g => g.SelectMany(d => d.Questions).ToList());

        var hasQuestions = definitions.Values.Any(q => q.Count > 0);
        // A line whose Answers is null or empty does not count as having answers.
        var hasAnswers = lines.Any(l => l.Answers is { Count: > 0 });

        // No catalogue questions and nothing to store —
        // there is nothing to validate and no one to resolve a gender for.
        if (!hasQuestions && !hasAnswers)
        {
            return Result.Ok();
        }

        // This lookup is needed only here; a null gender makes every question visible and leaves
        // gender-specific ones optional.
        var gender = await _genderResolver.ResolveAsync(patientId);

        foreach (var line in lines)
        {
            // A service without definitions gets an empty list, so any answer on that line fails
            // as an unknown question.
            definitions.TryGetValue(line.ServiceId, out var questions);

            // enforceRequired keeps its default of true here, unlike in the recorder, so a missing
            // required visible answer blocks the order.
            var evaluation = LabAnswerEvaluator.Evaluate(
                _localizer,
                line.ServiceName,
                questions ?? new List<LabQuestionDefinition>(),
                gender,
                line.Answers);

            if (evaluation.IsFailed)
            {
                // Returns only the first failing line's errors; later lines are not checked.
                return Result.Fail(evaluation.Errors);
            }
        }

        return Result.Ok();
    }
}
