/*
 * Fetches question definitions for a set of services from Masterdata's service app service and
 * converts its DTOs into MiniEmr definition records. GetQuestionsAsync returns early on empty
 * input. It turns a failed result into a logged UserFriendlyException and otherwise hands the
 * payload to the static mapper. The mapper's overloads chain from service to question to choice.
 * Through ABP's ReplaceServices registration, this class takes the place of other
 * ILabQuestionSource registrations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Melteria.Masterdata.Service;
using Melteria.MiniEmr.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.DependencyInjection;

namespace Melteria.MiniEmr.LabAnswers;

/// <summary>
/// Reads questions from Masterdata's <c>IServiceServiceAppService</c>. Replaces
/// the <see cref="NullLabQuestionSource"/> default when Masterdata is
/// composed in.
/// </summary>
[Dependency(ReplaceServices = true)]
[ExposeServices(typeof(ILabQuestionSource))]
public class MasterdataLabQuestionSource : ILabQuestionSource, ITransientDependency
{
    private readonly IServiceServiceAppService _serviceAppService;
    private readonly IStringLocalizer<MiniEmrResource> _localizer;
    private readonly ILogger<MasterdataLabQuestionSource> _logger;

    public MasterdataLabQuestionSource(
        IServiceServiceAppService serviceAppService,
        IStringLocalizer<MiniEmrResource> localizer,
        ILogger<MasterdataLabQuestionSource> logger)
    {
        _serviceAppService = serviceAppService;
        _localizer = localizer;
        _logger = logger;
    }

    public async Task<List<LabServiceQuestionsDefinition>> GetQuestionsAsync(
        IReadOnlyCollection<Guid> serviceIds)
    {
        // Null or empty input returns an empty list without calling Masterdata.
        if (serviceIds == null || serviceIds.Count == 0)
        {
            return new List<LabServiceQuestionsDefinition>();
        }

        var result = await _serviceAppService.GetQuestionsByServiceIdsAsync(serviceIds.ToList());
        if (!result.IsSuccess)
        {
            // Error messages are joined with "; ". A null error list or a blank result falls back
            // to the localized load-failure text.
            var message = string.Join("; ", result.Errors?.Select(e => e.Message) ?? Enumerable.Empty<string>());
            if (string.IsNullOrWhiteSpace(message))
            {
                message = _localizer["MiniEmr:LabAnswers:LoadFailed"].Value;
            }

            _logger.LogError("Failed to load lab questions from Masterdata: {Message}", message);
            // The failure is logged and thrown rather than returned as an empty list, so callers
            // see an error instead of a questionnaire with no questions.
            throw new UserFriendlyException(message);
        }

        return MasterdataLabQuestionMapper.Map(result.Value);
    }
}

/// <summary>
/// Boundary mapping from Masterdata DTOs to the MiniEmr consumer-owned
/// <see cref="LabServiceQuestionsDefinition"/> shape. Keep the mapping in
/// one place so a Masterdata schema change is a single-file update.
/// </summary>
public static class MasterdataLabQuestionMapper
{
    public static List<LabServiceQuestionsDefinition> Map(List<ServiceQuestionsDto>? source)
    {
        // A null payload maps to an empty list. The overloads below likewise turn a null Questions
        // or Choices collection into an empty list.
        return source == null
            ? new List<LabServiceQuestionsDefinition>()
            : source.Select(Map).ToList();
    }

    public static LabServiceQuestionsDefinition Map(ServiceQuestionsDto source)
    {
        return new LabServiceQuestionsDefinition(
            source.ServiceId,
            source.Questions == null
                ? new List<LabQuestionDefinition>()
                : source.Questions.Select(Map).ToList());
    }

    public static LabQuestionDefinition Map(ServiceQuestionDto source)
    {
        // Type and Gender are cast by numeric value, so the Masterdata and MiniEmr enums must keep
        // matching underlying values. Choices keep the source order, and their SortOrder is copied
        // unchanged.
        return new LabQuestionDefinition(
            source.Name,
            source.Title,
            (Melteria.MiniEmr.Enums.LabQuestionTypeEnum)source.Type,
            source.IsRequired,
            (Melteria.MiniEmr.Enums.LabQuestionGenderEnum)source.Gender,
            source.IsChronic,
            source.SortOrder,
            source.Choices == null
                ? new List<LabQuestionChoiceDefinition>()
                : source.Choices.Select(Map).ToList());
    }

    public static LabQuestionChoiceDefinition Map(ServiceQuestionChoiceDto source)
    {
        return new LabQuestionChoiceDefinition(
            source.Value,
            source.Label,
            source.SortOrder);
    }
}
