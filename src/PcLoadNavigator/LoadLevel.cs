/*
 * Three ordered load levels; Low is the enum's zero default.
 */
namespace PcLoadNavigator
{
    public enum LoadLevel
    {
        Low,
        Medium,
        High,
    }
}
