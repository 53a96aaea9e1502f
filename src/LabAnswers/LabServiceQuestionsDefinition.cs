/*
 * Groups the question definitions asked for one lab service under that service's id.
 */
using System;
using System.Collections.Generic;

namespace Melteria.MiniEmr.LabAnswers;

public sealed record LabServiceQuestionsDefinition(
    Guid ServiceId,
    List<LabQuestionDefinition> Questions
);
