/*
 * Declares two lookups over orders. One returns vault lab results keyed by Guid, taking an
 * optional enforced branch id. The other returns paid flags per order id, plus an unpaid-view
 * check.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Melteria.MiniEmr.PatientVault;
using Melteria.Ris.Order;

namespace Melteria.MiniEmr.LabResults;

public interface ILabResultVaultReader
{
    Task<IReadOnlyDictionary<Guid, VaultLabResultDto>> GetByOrdersAsync(
        IReadOnlyCollection<OrderEntity> orders,
        Guid? enforcedBranchId);
}

public interface ILabResultPaidGate
{
    Task<IReadOnlyDictionary<Guid, bool>> GetPaidByOrderIdAsync(IReadOnlyCollection<Guid> orderIds);
    Task<bool> CanViewUnpaidAsync();
}
