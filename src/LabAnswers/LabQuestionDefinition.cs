/*
 * Describes one lab question: its key and title, answer type, required and chronic flags, target
 * sex, position and choices.
 */
using System;
using System.Collections.Generic;
using Melteria.MiniEmr.Enums;

namespace Melteria.MiniEmr.LabAnswers;

public sealed record LabQuestionDefinition(
    string Name,
    string Title,
    LabQuestionTypeEnum Type,
    bool IsRequired,
    LabQuestionGenderEnum Gender,
    bool IsChronic,
    int SortOrder,
    List<LabQuestionChoiceDefinition> Choices
);
