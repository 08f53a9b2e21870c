/*
 * Fixed windowed size of 1325 by 797, given as numbers, display text and launch arguments.
 */
namespace TelriZo.Desktop
{
    public static class WindowsGameWindowDefaults
    {
        public const int Width = 1325;
        public const int Height = 797;
        public const string Description = "1325 × 797";
        public const string LaunchArguments = "-screen-fullscreen 0 -screen-width 1325 -screen-height 797";
    }
}
