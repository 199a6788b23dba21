/*
 * Tells the Windows-only branches (registry, install paths) from the others.
 */
namespace Selmeria.Utility
{
    public static class CheckPlatform
    {
        public static bool CheckOSWindows()
        {
            return OperatingSystem.IsWindows();
        }
    }
}
