/*
 * The start: a console host doing the part of the ABP host that loads this module. It creates the
 * application with MiniEmrApplicationModule and the stand-ins, loads the stand-ins' outside data
 * and settings from the JSON file named on the command line, then runs that file's calls against
 * the module's services, printing each result as JSON, or an exception's type and message.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AbpExt.BranchAuthority.Abstractions;
using AbpExt.FileManagement.Files;
using Melteria.Masterdata.Service;
using Melteria.MiniEmr;
using Melteria.MiniEmr.Stubs;
using Melteria.Ris;
using Melteria.Ris.Order;
using Melteria.Ris.OrderService;
using Melteria.UserManagement.Patient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.Content;
using Volo.Abp.Data;
using Volo.Abp.Features;
using Volo.Abp.Modularity;
using Volo.Abp.MultiTenancy;

// args[0] names the input file, which must hold a JSON object; its "calls" array drives the loop
// below, and its other keys are read by LoadInput.
var input = JsonNode.Parse(File.ReadAllText(args[0]))!.AsObject();

// Console logging is set up as one line per entry, so the log lines stay easy to tell apart from
// the "---" headers and JSON results printed below.
using var application = await AbpApplicationFactory.CreateAsync<HostModule>(options =>
    options.Services.AddLogging(logging => logging.AddSimpleConsole(console => console.SingleLine = true)));
await application.InitializeAsync();
var services = application.ServiceProvider;
// This must come after InitializeAsync, because it resolves singletons from the built provider.
// The rows and settings it loads are shared by every call below.
HostModule.LoadInput(services, input);

// Calls can name only interfaces declared in the assembly that holds MiniEmrApplicationModule.
// Single matches by simple name, so a name with no match, or with two matches, throws, and that is
// printed like any other call failure.
var serviceTypes = typeof(MiniEmrApplicationModule).Assembly.GetTypes().Where(t => t.IsInterface).ToList();
foreach (var call in input["calls"]!.AsArray())
{
    var serviceName = (string)call!["service"]!;
    var methodName = (string)call["method"]!;
    Console.WriteLine($"--- {serviceName}.{methodName}");
    try
    {
        var serviceType = serviceTypes.Single(t => t.Name == serviceName);
        // GetMethod looks the method up by name alone, so a service method that has overloads
        // throws AmbiguousMatchException here.
        var method = serviceType.GetMethod(methodName)!;
        // Each parameter is read from the call's "args" object under its exact parameter name, for
        // example {"orderId": "..."} for GetOrderLabLinesAsync. A missing key passes null, which
        // Invoke turns into the default value for a value-type parameter.
        var arguments = method.GetParameters()
            .Select(p => call["args"]?[p.Name!]?.Deserialize(p.ParameterType, HostModule.Json))
            .ToArray();
        // The result is cast to Task, so a service method that does not return a Task fails with
        // InvalidCastException.
        var task = (Task)method.Invoke(services.GetRequiredService(serviceType), arguments)!;
        await task;
        // Only a Task<T> carries a value. Its type is known only at run time, so Result is read by
        // reflection; a plain Task prints null.
        var result = method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result")!.GetValue(task) : null;
        // Stream content is not serialized. It is written to a temporary file, and a summary of
        // that file is printed instead.
        Console.WriteLine(JsonSerializer.Serialize(result is IRemoteStreamContent content ? Save(content) : result, HostModule.Json));
    }
    catch (Exception exception)
    {
        // Reflection wraps an exception thrown before the method's first await in
        // TargetInvocationException; this unwraps it so the printed type is the service's own.
        // Exceptions raised by the awaited task arrive unwrapped.
        var error = exception is TargetInvocationException { InnerException: { } inner } ? inner : exception;
        Console.WriteLine($"{error.GetType().Name}: {error.Message}");
    }
}

await application.ShutdownAsync();

object Save(IRemoteStreamContent content)
{
    // The file takes the content's own name in the temp folder; File.Create overwrites any earlier
    // file with that name.
    var path = Path.Combine(Path.GetTempPath(), content.FileName!);
    using (var file = File.Create(path))
    {
        content.GetStream().CopyTo(file);
    }

    // Length is read back from the saved file, so it is the number of bytes actually written.
    return new { content.FileName, content.ContentType, Length = new FileInfo(path).Length, SavedTo = path };
}

[DependsOn(typeof(MiniEmrApplicationModule), typeof(StandInsModule))]
public class HostModule : AbpModule
{
    /// <summary>
    /// The web defaults give camelCase names and case-insensitive property matching. The converter
    /// reads and writes enums by name, such as "Completed".
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Puts the input's outside data into the stand-ins' store and sets their settings.
    /// </summary>
    public static void LoadInput(IServiceProvider services, JsonObject input)
    {
        // Each Load appends rows to the shared list for its type, which is the list the in-memory
        // repositories read. A missing key adds nothing.
        var store = services.GetRequiredService<InMemoryDataStore>();
        Load<OrderEntity>("orders");
        Load<OrderServiceEntity>("orderServices");
        Load<OrderMoneyEntity>("money");
        Load<PatientDto>("patients");
        Load<ServiceQuestionsDto>("serviceQuestions");
        Load<StoredFileDto>("files");
        // UnionWith adds to any names already granted rather than replacing them.
        services.GetRequiredService<PermissionAuthorizationService>().GrantedPermissions
            .UnionWith(Read<List<string>>("grantedPermissions") ?? []);
        services.GetRequiredService<FeatureChecker>().EnabledFeatures
            .UnionWith(Read<List<string>>("enabledFeatures") ?? []);
        // A missing key sets null; repository reads then hide every row whose TenantId is set.
        services.GetRequiredService<CurrentTenant>().Id = Read<Guid?>("tenantId");
        services.GetRequiredService<CurrentAuthorityBranch>().Id = Read<Guid?>("currentBranchId");

        void Load<T>(string name) => store.Set<T>().AddRange(Read<List<T>>(name) ?? []);

        // Both an absent key and a JSON null yield default.
        T? Read<T>(string name) => input[name] is { } node ? node.Deserialize<T>(Json) : default;
    }
}
