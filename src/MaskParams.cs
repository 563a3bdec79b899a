/*
 * Carries the thresholds and switches for MaskRegions.Build; the bake in HullMasks sets every
 * field, overriding these initializers.
 */
namespace RealWindows {
    // Settings for the evidence-to-mask solver.
    public class MaskParams {
        public bool hasLightmap, seedFromOpenings, seedAllCovered, acceptAll, addOpenings, partLit;
        public byte seedGloss = 102;
        public byte seedLight = 128;
        public byte openEvidence = 1;
        public float minOpenFraction = 0.5f;
        public float minOpenLit = 0.02f;
        public int tintThreshold = 8;
        public int minArea = 24;
        /// <summary>
        /// HullMasks passes -1 when there is no colour map.
        /// </summary>
        public int colourTolerance = 18;
        public float growLimit = 0.75f;
        public float islandFill = 0.8f;
    }
}
