using OpenCvSharp;

namespace Cyriren.AI.OCR.Services
{
    // Result of deskewing an image
    internal record DeskewResult
    {
        /// <summary>
        /// The deskewed image.
        /// </summary>
        public required Mat Image { get; init; }

        /// <summary>
        /// The rotation angle applied to the image.
        /// </summary>
        public float Angle { get; init; }
    }
}
