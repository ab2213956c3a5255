using MelonLoader;
using ExplosiveBullets;

[assembly: MelonInfo(typeof(ExplosiveBullets.ExplosiveBullets), BuildInfo.Name, BuildInfo.Version, BuildInfo.Author, BuildInfo.DownloadLink)]
