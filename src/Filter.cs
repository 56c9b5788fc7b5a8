using System.Runtime.InteropServices;

// Screen colour through the Magnification API's full-screen colour effect.
static class Filter {
    [DllImport("Magnification.dll")] static extern bool MagInitialize();
    [DllImport("Magnification.dll")] static extern bool MagUninitialize();
    [DllImport("Magnification.dll")] static extern bool MagSetFullscreenColorEffect(float[] matrix);

    // Luma weights: grey keeps each colour's perceived brightness.
    const float R = 0.2126f, G = 0.7152f, B = 0.0722f;

    // A 5x5 matrix stored row by row: a colour is a row (r, g, b, a, 1) times it, so row i holds
    // what input channel i gives each output, and row 4 the offsets.
    public static float[] Matrix(float brightness, float saturation, float contrast) {
        var m = new float[25];
        var luma = new[] { R, G, B };
        for (int i = 0; i < 3; i++)
            for (int j = 0; j < 3; j++) m[i * 5 + j] = contrast * ((1 - saturation) * luma[i] + (i == j ? saturation : 0));
        // Contrast pivots on mid-grey, then brightness shifts everything.
        for (int j = 0; j < 3; j++) m[20 + j] = 0.5f * (1 - contrast) + brightness;
        m[18] = m[24] = 1;
        return m;
    }

    public static bool Init() { return MagInitialize(); }

    public static bool Set(float brightness, float saturation, float contrast) {
        return MagSetFullscreenColorEffect(Matrix(brightness, saturation, contrast));
    }

    public static void Off() {
        Set(0, 1, 1);
        MagUninitialize();
    }
}
