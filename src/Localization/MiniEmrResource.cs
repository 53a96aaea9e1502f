/*
 * MiniEmr's localization resource; its texts are in MiniEmr/en.json beside this file.
 */
namespace Melteria.MiniEmr.Localization;

public class MiniEmrResource
{
}
