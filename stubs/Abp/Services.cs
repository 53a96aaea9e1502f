/*
 * Stand-ins for the Volo.Abp.Timing, Volo.Abp.EventBus, Volo.Abp.AutoMapper and
 * Volo.Abp.FluentValidation packages, which are not served. The object mapper hands on to
 * AutoMapper 14.0.0.
 */
using System.Reflection;
using System.Text.Json;
using AutoMapper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Timing
{
    public interface IClock
    {
        DateTime Now { get; }
    }

    public class Clock : IClock, ISingletonDependency
    {
        public DateTime Now => DateTime.Now;
    }
}

namespace Volo.Abp.EventBus
{
    public interface ILocalEventHandler<in TEvent>
    {
        Task HandleEventAsync(TEvent eventData);
    }
}

namespace Volo.Abp.EventBus.Local
{
    public interface ILocalEventBus
    {
        Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class;
    }

    /// <summary>
    /// Logs each published event with its content, then hands it to every registered handler.
    /// </summary>
    public class LocalEventBus(IServiceProvider serviceProvider, ILogger<LocalEventBus> logger)
        : ILocalEventBus, ISingletonDependency
    {
        public async Task PublishAsync<TEvent>(TEvent eventData) where TEvent : class
        {
            logger.LogInformation("Local event {EventType}: {EventData}", typeof(TEvent).Name, JsonSerializer.Serialize(eventData));
            foreach (var handler in serviceProvider.GetServices<ILocalEventHandler<TEvent>>())
            {
                await handler.HandleEventAsync(eventData);
            }
        }
    }
}

namespace Volo.Abp.AutoMapper
{
    public class AbpAutoMapperModule : AbpModule
    {
    }

    public class AbpAutoMapperOptions
    {
        public List<Assembly> Assemblies { get; } = [];

        public bool Validate { get; private set; }

        public void AddMaps<TModule>(bool validate = false)
        {
            Assemblies.Add(typeof(TModule).Assembly);
            Validate |= validate;
        }
    }

    public static class AbpAutoMapperServiceCollectionExtensions
    {
        /// <summary>
        /// Registers AutoMapper's IMapper built from the profiles of the assemblies given to
        /// AbpAutoMapperOptions, validated when one of them asks for it.
        /// </summary>
        public static IServiceCollection AddAutoMapperObjectMapper<TContext>(this IServiceCollection services)
        {
            return services.AddSingleton<IMapper>(serviceProvider =>
            {
                var options = serviceProvider.GetRequiredService<IOptions<AbpAutoMapperOptions>>().Value;
                var configuration = new MapperConfiguration(expression => expression.AddMaps(options.Assemblies));
                if (options.Validate)
                {
                    configuration.AssertConfigurationIsValid();
                }

                return configuration.CreateMapper(serviceProvider.GetService);
            });
        }
    }
}

namespace Volo.Abp.FluentValidation
{
    public class AbpFluentValidationModule : AbpModule
    {
    }
}
