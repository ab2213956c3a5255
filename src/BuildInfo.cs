/*
 * Holds fixed build metadata constants for the mod: its name, author and version string.
 */
namespace ExplosiveBullets
{
    public static class BuildInfo
    {
        public const string Name = "ExplosiveBullets";
        public const string Author = "Modder";
        public const string Company = null;
        public const string Version = "2.0.0";
        public const string DownloadLink = null;
    }
}
