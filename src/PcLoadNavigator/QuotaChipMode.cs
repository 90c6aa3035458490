/*
 * Three modes, Auto, Always and Never; Auto is the zero default.
 */
namespace PcLoadNavigator
{
    public enum QuotaChipMode
    {
        Auto,
        Always,
        Never,
    }
}
