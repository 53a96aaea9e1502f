/*
 * MiniEmr's domain layer: its entities, value objects and events.
 */
using Volo.Abp.Modularity;

namespace Melteria.MiniEmr;

public class MiniEmrDomainModule : AbpModule
{
}
