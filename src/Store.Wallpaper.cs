using System.Collections.Generic;

namespace Zenvetor
{
    // persistence: %APPDATA%\ZENVETOR\settings.json
    public static partial class Store
    {
        // The wallpaper steps of the migration; Migrate calls them on every parse.
        static void MigrateWallpaper(Settings s)
        {
            if (s.wallPhotosOff == null) s.wallPhotosOff = new List<string>();
            if (s.wallOrder == null) s.wallOrder = "seq";
            if (s.wallSource == null) s.wallSource = "both";
            if (s.wallPhotos == null) s.wallPhotos = new List<string>();
            if (s.wallEverySec < 2) s.wallEverySec = s.wallEvery >= 1 ? s.wallEvery * 60 : 1800;
        }
    }
}
