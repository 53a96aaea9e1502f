/*
 * Stand-in for the clinic system's Melteria.Masterdata module, which is not here: the service
 * catalogue answers the lab questions of the services put in the in-memory data store.
 */
using FluentResults;
using Melteria.Shared.Common;
using Volo.Abp.Data;
using Volo.Abp.DependencyInjection;

namespace Melteria.Masterdata.Service
{
    public enum ServiceQuestionTypeEnum
    {
        SingleChoice,
        MultiChoice,
        YesNo,
        Number,
        Text
    }

    public enum ServiceQuestionGenderEnum
    {
        Any,
        Male,
        Female
    }

    public class ServiceQuestionsDto
    {
        public Guid ServiceId { get; set; }

        public List<ServiceQuestionDto>? Questions { get; set; }
    }

    public class ServiceQuestionDto
    {
        public string Name { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public ServiceQuestionTypeEnum Type { get; set; }

        public bool IsRequired { get; set; }

        public ServiceQuestionGenderEnum Gender { get; set; }

        public bool IsChronic { get; set; }

        public int SortOrder { get; set; }

        public List<ServiceQuestionChoiceDto>? Choices { get; set; }
    }

    public class ServiceQuestionChoiceDto
    {
        public string Value { get; set; } = string.Empty;

        public string Label { get; set; } = string.Empty;

        public int SortOrder { get; set; }
    }

    public interface IServiceServiceAppService
    {
        Task<ResultDto<List<ServiceQuestionsDto>>> GetQuestionsByServiceIdsAsync(List<Guid> serviceIds);
    }

    public class ServiceServiceAppService(InMemoryDataStore store) : IServiceServiceAppService, ITransientDependency
    {
        public Task<ResultDto<List<ServiceQuestionsDto>>> GetQuestionsByServiceIdsAsync(List<Guid> serviceIds)
        {
            var questions = store.Set<ServiceQuestionsDto>().Where(x => serviceIds.Contains(x.ServiceId)).ToList();
            return Task.FromResult(Result.Ok(questions).ToResultDto());
        }
    }
}
