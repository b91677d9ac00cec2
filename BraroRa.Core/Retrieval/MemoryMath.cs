/*
 * Vector similarity helpers for scoring stored embedding chunks against a query. Empty or
 * mismatched-length vectors, and zero-length vectors for cosine, all return -1. That value equals
 * the lowest real cosine, so a bad pair never beats a valid match. The Best variants also return
 * -1 when there are no chunks.
 */
using BraroRa.Core.Domain;

namespace BraroRa.Core.Retrieval;

public static class MemoryMath
{
    public static float Dot(float[] a, float[] b)
    {
        if (a.Length == 0 || a.Length != b.Length) return -1f;
        double sum = 0;
        // Products are summed in double to limit rounding error over long vectors before narrowing
        // back to float.
        for (var i = 0; i < a.Length; i++) sum += (double)a[i] * b[i];
        return (float)sum;
    }

    public static float BestDot(float[] query, IReadOnlyList<float[]> chunks)
    {
        // Starting at -1 means an empty chunk list returns -1, the same as a failed comparison.
        float best = -1;
        for (var i = 0; i < chunks.Count; i++)
        {
            var score = Dot(query, chunks[i]);
            if (score > best) best = score;
        }
        return best;
    }

    public static float BestCosine(float[] query, IReadOnlyList<float[]> chunks)
    {
        float best = -1;
        for (var i = 0; i < chunks.Count; i++)
        {
            var score = Cosine(query, chunks[i]);
            if (score > best) best = score;
        }
        return best;
    }

    public static float Cosine(float[] a, float[] b)
    {
        if (a.Length == 0 || a.Length != b.Length)
            return -1f;

        double dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            dot += (double)a[i] * b[i];
            na += (double)a[i] * a[i];
            nb += (double)b[i] * b[i];
        }

        // A zero vector has no direction, and dividing by its zero norm would give NaN.
        if (na == 0 || nb == 0)
            return -1f;

        // The result lies in [-1, 1]; for example, (1,0) against (1,1) gives 1/√2 ≈ 0.707.
        return (float)(dot / (Math.Sqrt(na) * Math.Sqrt(nb)));
    }
}
