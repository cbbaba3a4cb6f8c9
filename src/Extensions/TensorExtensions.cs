using Microsoft.ML.OnnxRuntime.Tensors;

namespace Cyriren.AI.OCR;

internal static class TensorExtensions
{
    /// <summary>
    /// Returns the index along axis of the largest value, with the other coordinates taken from
    /// indices. The first of equal maxima wins, and indices is left unchanged.
    /// </summary>
    public static int Argmax(this Tensor<float> tensor, int axis, int[] indices)
    {
        var position = (int[])indices.Clone();
        position[axis] = 0;
        int best = 0;
        float bestValue = tensor[position];

        for (int i = 1; i < tensor.Dimensions[axis]; i++)
        {
            position[axis] = i;
            float value = tensor[position];

            if (value > bestValue)
            {
                best = i;
                bestValue = value;
            }
        }

        return best;
    }
}
