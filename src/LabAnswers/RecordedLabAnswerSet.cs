/*
 * Carries the answers recorded for one ordered service, together with that service's id.
 */
using System;
using System.Collections.Generic;

namespace Melteria.MiniEmr.LabAnswers;

public sealed record RecordedLabAnswerSet(
    Guid OrderServiceId,
    Guid ServiceId,
    List<LabAnswerValueObject> Answers
);
