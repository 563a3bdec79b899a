/*
 * Plain holder for one generated mask texture, its key and a set of boolean flags, with no logic.
 */
using UnityEngine;

namespace RealWindows
{
    // one generated mask texture
    public class MaskData
    {
        public string key;
        public Texture2D tex;
        public bool done;
        public bool hasWindow;
        public bool fromOpenings;
        public bool named;
        public bool tiled;
        public bool namedRejected;
    }
}
