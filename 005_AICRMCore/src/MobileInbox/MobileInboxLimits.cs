/*
 * Collects the numeric caps as compile-time constants, so every validator and scanner shares the
 * same values. Byte sizes are powers of 1024, and pixel counts are plain decimals.
 */
namespace AI_CRM.Core.MobileInbox
{
    // Conservative hard caps shared by validation and scanning.
    public static class MobileInboxLimits
    {
        /// <summary>
        /// 256 KiB, which is 262,144 bytes.
        /// </summary>
        public const int MaxSidecarJsonBytes = 256 * 1024;
        public const int MaxJsonDepth = 8;

        public const int MaxSideCount = 2;

        /// <summary>
        /// The L suffix makes the product a long, the same type as file lengths. The value is
        /// 8,388,608 bytes, or 8 MiB.
        /// </summary>
        public const long MaxImageBytes = 8L * 1024 * 1024;
        public const int MaxImageLongEdge = 2000;
        /// <summary>
        /// A 2000 by 2000 image is the largest square within MaxImageLongEdge and has exactly
        /// 4,000,000 pixels, so the pixel cap and the edge cap meet at that size.
        /// </summary>
        public const long MaxImagePixels = 4_000_000;

        public const int MaxOcrTextLength = 8000;
        public const int MaxNoteLength = 2000;
        public const int MaxTagCount = 20;
        public const int MaxTagLength = 50;
        public const int MaxFileNameLength = 128;
        public const int MaxShortTextLength = 200;

        // A real coverage guard against pathological JPEG padding, not just a
        // remaining-length sanity check: ImageContentValidator.Inspect's
        // own segment walk can legitimately return success without ever
        // reaching the scan itself — once it has passed every marker segment
        // it needed and found length bytes — so without this cap a header
        // malformed only past that point could slip through even though it
        // could never be a real image Android would accept. Excludes RST
        // markers from the count: they are tiny (no length field), and JPEG
        // entropy-coded data can legitimately contain an unlimited number
        // of them, so counting them would reject real, large, RST-restart-
        // interval-using encoder output that is not the adversarial padding
        // this guard is for. 1000 ordinary segments is still far beyond any
        // real losslessly-validatable file's structure, RST tolerance or not.
        public const int MaxJpegSegmentScans = 1000;
    }
}
