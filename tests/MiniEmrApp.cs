/*
 * Starts the module as the console host joins it (HostModule: MiniEmrApplicationModule with the
 * stand-ins) and loads host/sample.json's data and settings into it as the host does. The ids
 * below are the sample's.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.EventBus;
using Volo.Abp.Features;

namespace Melteria.MiniEmr.Tests;

public sealed class MiniEmrApp : IAsyncDisposable
{
    /// <summary>
    /// Fixed patient ids that the sample data uses.
    /// </summary>
    public static readonly Guid Mara = Guid.Parse("11111111-1111-1111-1111-111111111111");
    public static readonly Guid Tomas = Guid.Parse("22222222-2222-2222-2222-222222222222");

    private readonly IAbpApplicationWithInternalServiceProvider _application;

    private MiniEmrApp(IAbpApplicationWithInternalServiceProvider application)
    {
        _application = application;
    }

    /// <summary>
    /// These are the live sets inside the authorization and feature services, so adding or removing
    /// entries changes the checks on every later call in this app.
    /// </summary>
    public HashSet<string> Permissions => Get<PermissionAuthorizationService>().GrantedPermissions;

    public HashSet<string> Features => Get<FeatureChecker>().EnabledFeatures;

    /// <summary>
    /// Puts the number, zero-padded to twelve digits, into the last group after a kind-specific
    /// prefix; for example, Order(2) gives 0a000000-0000-0000-0000-000000000002. A negative or
    /// thirteen-digit number makes Guid.Parse throw.
    /// </summary>
    public static Guid Order(int number) => Guid.Parse($"0a000000-0000-0000-0000-{number:D12}");

    public static Guid OrderService(int number) => Guid.Parse($"05000000-0000-0000-0000-{number:D12}");

    public static Guid Service(int number) => Guid.Parse($"5e000000-0000-0000-0000-{number:D12}");

    public static Guid File(int number) => Guid.Parse($"f0000000-0000-0000-0000-{number:D12}");

    public static async Task<MiniEmrApp> StartAsync()
    {
        // Registering EventLog as the open generic handler gives each event type one singleton
        // log. Events<T> casts the resolved handler back to it, and that cast relies on this
        // registration.
        var application = await AbpApplicationFactory.CreateAsync<HostModule>(options =>
            options.Services.AddSingleton(typeof(ILocalEventHandler<>), typeof(EventLog<>)));
        await application.InitializeAsync();
        // The sample is loaded after InitializeAsync, from sample.json in the working directory.
        HostModule.LoadInput(application.ServiceProvider, JsonNode.Parse(System.IO.File.ReadAllText("sample.json"))!.AsObject());
        return new MiniEmrApp(application);
    }

    public T Get<T>() where T : notnull => _application.ServiceProvider.GetRequiredService<T>();

    /// <summary>The events of type T that the module published so far.</summary>
    public List<T> Events<T>() => ((EventLog<T>)Get<ILocalEventHandler<T>>()).Events;

    public async ValueTask DisposeAsync()
    {
        // The module is shut down before the provider is disposed, so its shutdown hooks still
        // have services.
        await _application.ShutdownAsync();
        _application.Dispose();
    }

    private sealed class EventLog<T> : ILocalEventHandler<T>
    {
        public List<T> Events { get; } = [];

        public Task HandleEventAsync(T eventData)
        {
            // Events are appended in the order they are handled, which the event assertions rely
            // on.
            Events.Add(eventData);
            return Task.CompletedTask;
        }
    }
}
