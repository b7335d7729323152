/*
 * Outcome flag for a touch config, usable to filter GetPlayerConfigs results.
 */
namespace BraviNor.Base.Models.TouchConfig
{
    public enum TouchConfigStatus
    {
        OK,
        Error
    }
}
