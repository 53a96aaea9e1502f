/*
 * MiniEmr's application contracts: service interfaces, DTOs, arguments and localization texts.
 */
using Volo.Abp.Modularity;

namespace Melteria.MiniEmr;

public class MiniEmrApplicationContractsModule : AbpModule
{
}
