/*
 * Wallpaper fields of the persisted settings; Store's migration fills their null defaults and
 * derives wallEverySec from wallEvery times 60.
 */
using System.Collections.Generic;

namespace Zenvetor {
    public partial class Settings {
        public string wallStyle;
        public string wallLayout;
        public bool wallRotate;
        public double wallEvery;
        public double wallEverySec;
        public string wallOrder;
        public string wallSource;
        public List<string> wallPhotos;
        public List<string> wallPhotosOff;
    }
}
