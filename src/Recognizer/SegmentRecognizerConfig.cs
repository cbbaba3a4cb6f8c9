/*
 * Holds default settings for three text-recognition ONNX models and one script-classification
 * model: each model's file name, kept separate from the shared folder path, plus per-model input
 * shape and character alphabet. The constructor fills every model entry, and nested parameter
 * records supply the alphabets.
 */
namespace Cyriren.AI.OCR.Recognizer;

public record SegmentRecognizerConfig
{
    public SegmentRecognizerConfig()
    {
        // This relative path is resolved against the application's base directory, not the
        // process's current directory.
        ModelsFolderPath = Path.Combine("Recognizer", "Weights");

        TypeWrittenRuModel = new RecognitionModelConfig
        {
            Path = "tw1_rec_model_2204.onnx",
            Parameters = new TypeWrittenRuModelParametersConfig()
        };

        TypeWrittenEnModel = new RecognitionModelConfig
        {
            Path = "tw2_rec_model_1905.onnx",
            Parameters = new TypeWrittenEnModelParametersConfig()
        };

        HandWrittenModel = new RecognitionModelConfig
        {
            Path = "hw_rec_model_2605.onnx",
            Parameters = new HandWrittenModelParametersConfig()
        };

        ClassificationModel = new ClassificationModelConfig
        {
            Path = "script_clf_2904.onnx"
        };
    }

    public string ModelsFolderPath { get; init; }

    /// <summary>
    /// Defaults to false, since the constructor never sets it.
    /// </summary>
    public bool UseOnlyTypeWrittenRuModel { get; init; }

    /// <summary>
    /// Get-only, so only the constructor sets the model entries; object initializers can change
    /// ModelsFolderPath and UseOnlyTypeWrittenRuModel but cannot swap a model.
    /// </summary>
    public RecognitionModelConfig TypeWrittenRuModel { get; }

    public RecognitionModelConfig TypeWrittenEnModel { get; }

    public RecognitionModelConfig HandWrittenModel { get; }

    public ClassificationModelConfig ClassificationModel { get; }

    internal record TypeWrittenRuModelParametersConfig : RecognitionParametersConfig
    {
        public TypeWrittenRuModelParametersConfig()
        {
            InputShape = [32, 256];
            // The lowercase and uppercase sets are joined with + into one string, so Alphabets
            // holds a single element.
            Alphabets =
            [
                " !\"%()+,-./0123456789:;<=>?@[]~«»абвгдежзийклмнопрстуфхцчшщъыьэюяё№" +
                " !\"%()+,-./0123456789:;<=>?@[]~«»АБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯЁ№"
            ];
        }
    }

    internal record TypeWrittenEnModelParametersConfig : RecognitionParametersConfig
    {
        public TypeWrittenEnModelParametersConfig()
        {
            InputShape = [32, 256];
            Alphabets =
            [
                " !\"%()+,-./0123456789:;<=>?@[]abcdefghijklmnoprstuvwxyz~«»№" +
                "         !\"%()+,-./0123456789:;<=>?@[]ABCDEFGHIJKLMNOPRSTUVWXYZ~«»№"
            ];
        }
    }

    internal record HandWrittenModelParametersConfig : RecognitionParametersConfig
    {
        public HandWrittenModelParametersConfig()
        {
            InputShape = [32, 256];
            Alphabets = ["#&^ !\"%(),-./0123456789:;?[]«»абвгдежзийклмнопрстуфхцчшщъыьэюяёАБВГДЕЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯЁ"];
            // Must come after the Alphabets assignment because it reads Alphabets[0]; the alphabet
            // starts with "#&^", so IndexOf returns 2 and the system tokens are indexes 0, 1 and
            // 2.
            SystemTokensIndexes = [0, 1, Alphabets[0].IndexOf("^")];
        }
    }

    public class ClassificationModelConfig
    {
        /// <summary>
        /// The internal setter keeps this shape out of public configuration; the default matches
        /// the recognition models' shape.
        /// </summary>
        internal int[] InputShape { get; set; } = [32, 256];

        public required string Path { get; init; }
    }
}
