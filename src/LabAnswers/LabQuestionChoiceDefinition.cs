/*
 * One selectable answer for a choice question: the stored value, the shown label and its position.
 */
namespace Melteria.MiniEmr.LabAnswers;

public sealed record LabQuestionChoiceDefinition(
    string Value,
    string Label,
    int SortOrder
);
