/*
 * Holds the stateless rules that decide which lab questions a patient sees, which of them must be
 * answered, and whether each answer is valid. Evaluate first indexes the visible questions by
 * name. It then gathers the trimmed, non-blank answers, rejecting unknown or repeated question
 * names. Finally it walks the visible questions in SortOrder, checking requiredness and type
 * rules. It stops at the first problem and returns a localized failure; otherwise it returns one
 * snapshot per answered question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentResults;
using Melteria.MiniEmr.Enums;
using Melteria.MiniEmr.Localization;
using Microsoft.Extensions.Localization;

namespace Melteria.MiniEmr.LabAnswers;

/// <summary>
/// Pure, synchronous rules shared by the service catalogue and the lab order:
/// gender visibility, requiredness and answer validation.
/// </summary>
public static class LabAnswerEvaluator
{
    /// <summary>
    /// A question is hidden only when both it and the patient have a specific gender and the two
    /// differ; for example, a Female question is hidden for a Male patient but shown when the
    /// gender is null.
    /// </summary>
    public static bool IsVisible(LabQuestionDefinition question, LabQuestionGenderEnum? patientGender)
    {
        return question.Gender == LabQuestionGenderEnum.Any ||
               !patientGender.HasValue ||
               question.Gender == patientGender.Value;
    }

    /// <summary>
    /// Gender-specific questions of an unknown-gender patient are never enforced.
    /// </summary>
    public static bool IsRequired(LabQuestionDefinition question, LabQuestionGenderEnum? patientGender)
    {
        // A known patient gender never makes a hidden question required in practice, because
        // Evaluate skips questions that IsVisible rejects before it asks this.
        return question.IsRequired &&
               (patientGender.HasValue || question.Gender == LabQuestionGenderEnum.Any);
    }

    /// <summary>
    /// Normalises and validates raw answers against the visible questions.
    /// Missing required answers are tolerated when
    /// <paramref name="enforceRequired"/> is off.
    /// </summary>
    public static Result<List<LabAnswerValueObject>> Evaluate(
        IStringLocalizer<MiniEmrResource> localizer,
        string serviceName,
        IReadOnlyCollection<LabQuestionDefinition> questions,
        LabQuestionGenderEnum? patientGender,
        IReadOnlyCollection<LabAnswerInputDto> answers,
        bool enforceRequired = true)
    {
        // Question names must be unique among the visible questions, since ToDictionary throws on
        // a repeated key.
        var visible = questions
            .Where(q => IsVisible(q, patientGender))
            .ToDictionary(q => q.Name, StringComparer.Ordinal);

        // Keyed by exact, case-sensitive question name; it holds only trimmed, non-blank answers.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // A null answer collection is treated as no answers, so only the required-question check
        // can fail.
        foreach (var input in answers ?? Array.Empty<LabAnswerInputDto>())
        {
            // An answer to a question that is hidden for this gender also fails here as unknown;
            // this check runs before the blank-value check, so even an empty answer to an unknown
            // name fails.
            if (!visible.ContainsKey(input.QuestionName))
            {
                return Result.Fail(localizer["MiniEmr:LabAnswers:UnknownQuestion", serviceName, input.QuestionName]);
            }

            // Blank values count as unanswered, so two answers to one question where one is blank
            // are not reported as duplicates.
            if (string.IsNullOrWhiteSpace(input.Value))
            {
                continue;
            }

            // The second non-blank answer to the same question fails; the message uses the
            // question's title rather than its name.
            if (!values.TryAdd(input.QuestionName, input.Value.Trim()))
            {
                return Result.Fail(localizer["MiniEmr:LabAnswers:DuplicateAnswer", serviceName, visible[input.QuestionName].Title]);
            }
        }

        var snapshots = new List<LabAnswerValueObject>();
        // Walking in SortOrder means that when several questions fail, the one sorted first is
        // reported.
        foreach (var question in questions.Where(q => visible.ContainsKey(q.Name)).OrderBy(q => q.SortOrder))
        {
            // A MultiChoice value made only of separators, such as "~ ~", counts as missing here.
            if (!values.TryGetValue(question.Name, out var raw) || IsEmpty(question, raw))
            {
                if (enforceRequired && IsRequired(question, patientGender))
                {
                    return Result.Fail(localizer["MiniEmr:LabAnswers:RequiredMissing", serviceName, question.Title]);
                }

                continue;
            }

            // Gets back a localization key on failure, which is then formatted with the service
            // name and question title.
            var error = ValidateValue(question, raw);
            if (error != null)
            {
                return Result.Fail(localizer[error, serviceName, question.Title]);
            }

            // Choice values are normalised to "~"-joined form.
            var value = question.Type == LabQuestionTypeEnum.MultiChoice
                ? string.Join('~', Split(raw))
                : raw;
            // IsChronic travels with each snapshot so that the recorder can copy long-term answers
            // to the patient.
            snapshots.Add(LabAnswerValueObject.Create(question.Name, question.Title, question.Type, value, question.IsChronic));
        }

        // The result holds only answered, visible questions, in SortOrder; it can be empty.
        return Result.Ok(snapshots);
    }

    /// <summary>
    /// Applies only to MultiChoice; any other non-blank trimmed value is never empty.
    /// </summary>
    private static bool IsEmpty(LabQuestionDefinition question, string value)
    {
        return question.Type == LabQuestionTypeEnum.MultiChoice && Split(value).Count == 0;
    }

    private static List<string> Split(string value)
    {
        // For example, " a ~ ~b " becomes ["a", "b"].
        return value.Split('~', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    private static string? ValidateValue(LabQuestionDefinition question, string value)
    {
        switch (question.Type)
        {
            case LabQuestionTypeEnum.SingleChoice:
                // Ordinal, case-sensitive match of the trimmed answer against a choice Value.
                return question.Choices.Any(c => c.Value == value)
                    ? null
                    : "MiniEmr:LabAnswers:InvalidChoice";

            case LabQuestionTypeEnum.MultiChoice:
                var selected = Split(value);
                // A repeated choice fails: for "a~a", both parts are valid but Distinct gives 1
                // against a count of 2.
                var valid = selected.All(p => question.Choices.Any(c => c.Value == p)) &&
                            selected.Distinct().Count() == selected.Count;
                return valid ? null : "MiniEmr:LabAnswers:InvalidChoice";

            case LabQuestionTypeEnum.YesNo:
                // Only lowercase "true" and "false" pass; "True" or "yes" fail.
                return value is "true" or "false" ? null : "MiniEmr:LabAnswers:InvalidValue";

            case LabQuestionTypeEnum.Number:
                // NumberStyles.None allows digits only, so "-5", "1.5", "1,000" and values beyond
                // int range fail.
                return int.TryParse(
                    value,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out _)
                    ? null
                    : "MiniEmr:LabAnswers:InvalidValue";

            // Free text and any other type are accepted as given after trimming.
            default:
                // Free text.
                return null;
        }
    }
}
