/*
 * Three mascot play modes; Fixed is the enum's zero default.
 */
namespace PcLoadNavigator
{
    public enum MascotPlayMode
    {
        Fixed,

        Random,

        Sequential,
    }
}
