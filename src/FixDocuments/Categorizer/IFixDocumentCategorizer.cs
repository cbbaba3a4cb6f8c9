/*
 * Contract that takes integer boxes and the image and returns a categorized document.
 */
using OpenCvSharp;

namespace Cyriren.AI.OCR.FixDocuments.Categorizer;

internal interface IFixDocumentCategorizer
{
    CategorizedDocument CategorizeDocument(int[][] boxes, Mat image, bool debug);
}
