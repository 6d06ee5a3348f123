/*
 * A serializable record of plain public fields grouping settings, toggles, patch-size limits and
 * per-profile data into one packet, with no behaviour of its own.
 */
namespace LanleVo.ChaosCards
{
    [System.Serializable]
    public sealed class ChaosPacket
    {
        public string kind;
        public string catalog;
        public string session;
        public int sequence;
        public int effectRevision;
        public int surfaceChanges;
        public bool racing;
        public bool stats;
        public bool swap;
        public bool swapSelected;
        public bool gravity;
        /// <summary>
        /// Starts at 1 on a new instance, while every other numeric field starts at zero.
        /// </summary>
        public float gravityFactor = 1f;
        public bool allSurfaces;
        public bool permanentSurfaces;
        public int patchMin;
        public int patchMax;
        public string surfaceTiming;
        public string announcement;
        public float remaining;
        public int[] selectors;
        public Profile[] profiles;
    }
}
