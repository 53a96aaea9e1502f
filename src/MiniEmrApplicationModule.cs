/*
 * Sets up this module's application layer: the listed modules load first, then AutoMapper is
 * registered with maps from this assembly. MiniEmrAppService gives derived services this module's
 * localization resource and object-mapper context.
 */
using Melteria.MiniEmr.Localization;
using Melteria.Shared;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Application;
using Volo.Abp.Application.Services;
using Volo.Abp.AutoMapper;
using Volo.Abp.FluentValidation;
using Volo.Abp.Modularity;

namespace Melteria.MiniEmr;

[DependsOn(
    typeof(sharedApplicationModule),
    typeof(MiniEmrDomainModule),
    typeof(MiniEmrApplicationContractsModule),
    typeof(AbpDddApplicationModule),
    typeof(AbpAutoMapperModule),
    typeof(AbpFluentValidationModule)
)]
public class MiniEmrApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddAutoMapperObjectMapper<MiniEmrApplicationModule>();
        Configure<AbpAutoMapperOptions>(options =>
        {
            // validate: true asks AutoMapper to validate the maps registered from this assembly.
            options.AddMaps<MiniEmrApplicationModule>(validate: true);
        });
    }
}

public abstract class MiniEmrAppService : ApplicationService
{
    protected MiniEmrAppService()
    {
        LocalizationResource = typeof(MiniEmrResource);
        // Makes ObjectMapper in derived services use the mapper registered above for this module.
        ObjectMapperContext = typeof(MiniEmrApplicationModule);
    }
}
