/*
 * Extension methods that copy stored answers, answer sets and question definitions field by field
 * into their DTOs, as the reader does for each stored set.
 */
using System.Linq;

namespace Melteria.MiniEmr.LabAnswers;

/// <summary>
/// Static map between the stored/evaluated types and their DTOs.
/// </summary>
public static class LabAnswerMapper
{
    public static LabAnswerDto ToDto(this LabAnswerValueObject source) =>
        new(source.QuestionName, source.QuestionTitle, source.QuestionType, source.Value, source.IsChronic);

    public static LabAnswerSetDto ToSetDto(this OrderServiceLabAnswersEntity source) =>
        new(
            source.OrderServiceId,
            source.OrderId,
            source.ServiceId,
            source.PatientId,
            source.Answers.Select(a => a.ToDto()).ToList());

    /// <summary>
    /// Choices come out sorted by their SortOrder; prefilledValue is passed through unchanged from
    /// the caller.
    /// </summary>
    public static LabQuestionnaireQuestionDto ToDto(this LabQuestionDefinition source, string? prefilledValue) =>
        new(
            source.Name,
            source.Title,
            source.Type,
            source.IsRequired,
            source.Gender,
            source.IsChronic,
            source.SortOrder,
            source.Choices
                .OrderBy(c => c.SortOrder)
                .Select(c => new LabQuestionChoiceDto(c.Value, c.Label, c.SortOrder))
                .ToList(),
            prefilledValue);
}
