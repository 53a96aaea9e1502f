/*
 * Stand-in for the Volo.Abp.Ddd.Application package, which is not served: the application module,
 * the ApplicationService base with the members MiniEmr's services use, and the paging DTOs.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Linq;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

namespace Volo.Abp.Application
{
    public class AbpDddApplicationModule : AbpModule
    {
    }
}

namespace Volo.Abp.Application.Services
{
    /// <summary>
    /// Base of application services. StandInsModule creates them with LazyServiceProvider set,
    /// since there is no property injection here.
    /// </summary>
    public abstract class ApplicationService : ITransientDependency
    {
        public IAbpLazyServiceProvider LazyServiceProvider { get; set; } = default!;

        protected Type? LocalizationResource { get; set; }

        protected Type? ObjectMapperContext { get; set; }

        protected ICurrentTenant CurrentTenant => LazyServiceProvider.LazyGetRequiredService<ICurrentTenant>();

        protected IAsyncQueryableExecuter AsyncExecuter => LazyServiceProvider.LazyGetRequiredService<IAsyncQueryableExecuter>();
    }
}

namespace Volo.Abp.Application.Dtos
{
    public class PagedResultDto<T>
    {
        public PagedResultDto(long totalCount, IReadOnlyList<T> items)
        {
            TotalCount = totalCount;
            Items = items;
        }

        public long TotalCount { get; }

        public IReadOnlyList<T> Items { get; }
    }

    public class PagedResultRequestDto
    {
        public int SkipCount { get; set; }

        public int MaxResultCount { get; set; } = 10;
    }
}
