/*
 * Declares one async lookup that returns an optional enforced branch id.
 */
using System;
using System.Threading.Tasks;

namespace Melteria.MiniEmr.PatientVault;

public interface IVaultBranchScope
{
    Task<Guid?> GetEnforcedBranchIdAsync();
}
