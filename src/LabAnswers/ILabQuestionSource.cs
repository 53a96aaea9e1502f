using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melteria.MiniEmr.Enums;

namespace Melteria.MiniEmr.LabAnswers;

/// <summary>
/// Source of per-service question definitions.
/// </summary>
public interface ILabQuestionSource
{
    Task<List<LabServiceQuestionsDefinition>> GetQuestionsAsync(IReadOnlyCollection<Guid> serviceIds);
}
