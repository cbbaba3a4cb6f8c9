namespace Cyriren.AI.OCR.Detector;

public record SegmentsDetectorConfig
{
    public SegmentsDetectorConfig()
    {
        // Relative path, resolved against the application's base directory, not the working one.
        Path = System.IO.Path.Combine("Detector", "Weights", "detection_model_1805.onnx");
        InputShape = [1024, 1024];
    }

    public string Path { get; init; }

    public int[] InputShape { get; init; }
}
