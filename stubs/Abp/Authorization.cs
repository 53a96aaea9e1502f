/*
 * Stand-in for the Volo.Abp.Authorization and Volo.Abp.Features packages, which are not served.
 * Permissions are policy names answered from the caller's granted names, and features from the
 * enabled names; both are settings that the start sets.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : BusinessException
    {
        public AbpAuthorizationException(string? message = null)
            : base(message: message)
        {
        }
    }

    [ExposeServices(typeof(IAuthorizationService), typeof(PermissionAuthorizationService))]
    public class PermissionAuthorizationService : IAuthorizationService, ISingletonDependency
    {
        public HashSet<string> GrantedPermissions { get; } = new(StringComparer.Ordinal);

        /// <summary>
        /// User and resource are ignored; the answer depends only on whether the policy name was
        /// granted.
        /// </summary>
        public Task<AuthorizationResult> AuthorizeAsync(ClaimsPrincipal user, object? resource, string policyName) =>
            Task.FromResult(GrantedPermissions.Contains(policyName)
                ? AuthorizationResult.Success()
                : AuthorizationResult.Failed());

        // Only named permissions are granted here; requirement objects are never met.
        public Task<AuthorizationResult> AuthorizeAsync(ClaimsPrincipal user, object? resource, IEnumerable<IAuthorizationRequirement> requirements) =>
            Task.FromResult(AuthorizationResult.Failed());
    }
}

namespace Microsoft.AspNetCore.Authorization
{
    public static class AbpAuthorizationServiceExtensions
    {
        /// <summary>
        /// An empty principal is passed, where ABP's extension passes the current user's principal.
        /// </summary>
        public static async Task<bool> IsGrantedAsync(this IAuthorizationService authorizationService, string policyName) =>
            (await authorizationService.AuthorizeAsync(new ClaimsPrincipal(), null, policyName)).Succeeded;

        public static async Task CheckAsync(this IAuthorizationService authorizationService, string policyName)
        {
            if (!await authorizationService.IsGrantedAsync(policyName))
            {
                throw new AbpAuthorizationException($"The permission {policyName} is not granted.");
            }
        }
    }
}

namespace Volo.Abp.Features
{
    public interface IFeatureChecker
    {
        Task<bool> IsEnabledAsync(string name);

        Task CheckEnabledAsync(string name);
    }

    public class FeatureChecker : IFeatureChecker, ISingletonDependency
    {
        public HashSet<string> EnabledFeatures { get; } = new(StringComparer.Ordinal);

        public Task<bool> IsEnabledAsync(string name) => Task.FromResult(EnabledFeatures.Contains(name));

        public async Task CheckEnabledAsync(string name)
        {
            if (!await IsEnabledAsync(name))
            {
                throw new AbpAuthorizationException($"The feature {name} is not enabled.");
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class RequiresFeatureAttribute(params string[] features) : Attribute
    {
        public string[] Features { get; } = features;
    }
}
