/*
 * Decides which branch, if any, limits the vault: callers without the branch-enforcement
 * permission get null, and the others get the branch taken from ICurrentAuthorityBranch.
 */
using AbpExt.BranchAuthority.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;

namespace Melteria.MiniEmr.PatientVault;

public class VaultBranchScope : IVaultBranchScope, ITransientDependency
{
    private readonly IAuthorizationService _authorizationService;
    private readonly IServiceProvider _serviceProvider;

    public VaultBranchScope(
        IAuthorizationService authorizationService,
        IServiceProvider serviceProvider)
    {
        _authorizationService = authorizationService;
        _serviceProvider = serviceProvider;
    }

    public async Task<Guid?> GetEnforcedBranchIdAsync()
    {
        if (!await _authorizationService.IsGrantedAsync("Ris.EnforceBranchSwitch"))
        {
            return null;
        }

        // Resolved only after the permission check, so callers without the permission never need a
        // current branch.
        var branch = _serviceProvider.GetRequiredService<ICurrentAuthorityBranch>();
        return branch.Id;
    }
}
