using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;

namespace Melteria.MiniEmr.LabAnswers;

/// <summary>
/// Default <see cref="ILabQuestionSource"/> implementation that returns no
/// definitions. It is only registered when no other source has been, and is
/// replaced by <see cref="MasterdataLabQuestionSource"/>.
/// </summary>
[Dependency(TryRegister = true)]
[ExposeServices(typeof(ILabQuestionSource))]
public class NullLabQuestionSource : ILabQuestionSource, ITransientDependency
{
    public Task<List<LabServiceQuestionsDefinition>> GetQuestionsAsync(
        IReadOnlyCollection<Guid> serviceIds)
    {
        return Task.FromResult(new List<LabServiceQuestionsDefinition>());
    }
}
