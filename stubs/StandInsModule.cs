/*
 * Stand-in for the parts of the ABP host that are not served (Autofac property injection and the
 * authorization/feature interceptors, the data layer, localization): registers the in-memory
 * repositories and the JSON localizer, creates application services with their
 * LazyServiceProvider set and, when called through their interface, checks [RequiresFeature]
 * and [Authorize] before the method runs.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Volo.Abp.Application.Services;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Features;
using Volo.Abp.Modularity;

namespace Melteria.MiniEmr.Stubs;

public class StandInsModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddTransient(typeof(IRepository<,>), typeof(InMemoryRepository<,>));
        context.Services.AddTransient(typeof(IStringLocalizer<>), typeof(StringLocalizer<>));
    }

    public override void PostConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        for (var i = 0; i < services.Count; i++)
        {
            var descriptor = services[i];
            var implementationType = descriptor.ImplementationType;
            if (implementationType == null || !typeof(ApplicationService).IsAssignableFrom(implementationType))
            {
                continue;
            }

            var serviceType = descriptor.ServiceType;
            services[i] = new ServiceDescriptor(serviceType, serviceProvider =>
            {
                var service = (ApplicationService)ActivatorUtilities.CreateInstance(serviceProvider, implementationType);
                service.LazyServiceProvider = serviceProvider.GetRequiredService<IAbpLazyServiceProvider>();
                // A service resolved by its class gets no checks here, while ABP's interceptors
                // also cover virtual methods called through the class.
                return serviceType.IsInterface
                    ? ApplicationServiceProxy.Create(serviceType, service, serviceProvider)
                    : service;
            }, descriptor.Lifetime);
        }
    }
}

/// <summary>
/// Calls the application service behind an interface after the checks ABP's interceptors make:
/// each [RequiresFeature] feature must be enabled and each [Authorize] policy granted as a permission.
/// </summary>
public class ApplicationServiceProxy : DispatchProxy
{
    private static readonly MethodInfo RunGenericMethod =
        typeof(ApplicationServiceProxy).GetMethod(nameof(RunGeneric), BindingFlags.NonPublic | BindingFlags.Static)!;

    private object _target = default!;
    private Dictionary<MethodInfo, MethodInfo> _targetMethods = default!;
    private IServiceProvider _serviceProvider = default!;

    public static object Create(Type serviceType, object target, IServiceProvider serviceProvider)
    {
        var proxy = (ApplicationServiceProxy)Create(serviceType, typeof(ApplicationServiceProxy));
        var map = target.GetType().GetInterfaceMap(serviceType);
        proxy._target = target;
        proxy._targetMethods = map.InterfaceMethods.Zip(map.TargetMethods).ToDictionary(p => p.First, p => p.Second);
        proxy._serviceProvider = serviceProvider;
        return proxy;
    }

    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        var method = _targetMethods[targetMethod!];
        Func<Task> check = () => CheckAsync(method);
        var call = () => Call(method, args);
        var returnType = method.ReturnType;
        if (returnType == typeof(Task))
        {
            return RunAsync(check, () => (Task)call()!);
        }

        if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
        {
            return RunGenericMethod.MakeGenericMethod(returnType.GetGenericArguments()[0])
                .Invoke(null, [check, call]);
        }

        check().GetAwaiter().GetResult();
        return call();
    }

    private object? Call(MethodInfo method, object?[]? args)
    {
        try
        {
            return method.Invoke(_target, args);
        }
        catch (TargetInvocationException exception) when (exception.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            throw;
        }
    }

    private async Task CheckAsync(MethodInfo method)
    {
        var featureChecker = _serviceProvider.GetRequiredService<IFeatureChecker>();
        foreach (var attribute in GetAttributes<RequiresFeatureAttribute>(method))
        {
            foreach (var feature in attribute.Features)
            {
                // Every listed feature must be enabled here, whatever RequiresAll says; in ABP a
                // false RequiresAll lets one enabled feature suffice.
                await featureChecker.CheckEnabledAsync(feature);
            }
        }

        var authorizationService = _serviceProvider.GetRequiredService<IAuthorizationService>();
        foreach (var attribute in GetAttributes<AuthorizeAttribute>(method))
        {
            // An [Authorize] without a policy is passed over and [AllowAnonymous] is not looked
            // at, while ABP requires an authenticated user for the first and skips the checks for
            // the second.
            if (attribute.Policy != null)
            {
                await authorizationService.CheckAsync(attribute.Policy);
            }
        }
    }

    private static IEnumerable<TAttribute> GetAttributes<TAttribute>(MethodInfo method) where TAttribute : Attribute
    {
        return method.DeclaringType!.GetCustomAttributes<TAttribute>(true).Concat(method.GetCustomAttributes<TAttribute>(true));
    }

    private static async Task RunAsync(Func<Task> check, Func<Task> call)
    {
        await check();
        await call();
    }

    private static async Task<T> RunGeneric<T>(Func<Task> check, Func<object?> call)
    {
        await check();
        return await (Task<T>)call()!;
    }
}
