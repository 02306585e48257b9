using UnityEngine;

/// <summary>
/// Rescales a texture in place.
/// </summary>
public static class TextureScale
{
    /// <summary>
    /// Bilinear rescale in place. The texture must be readable, since GetPixels is used.
    /// </summary>
    public static void Bilinear(Texture2D texture, int width, int height)
    {
        Color[] source = texture.GetPixels();
        int sourceWidth = texture.width;
        int sourceHeight = texture.height;
        Color[] scaled = new Color[width * height];
        // Maps corner to corner. 1200 to 600 gives 1199/599, about 2.0017, so x 599 samples source
        // x 1199. Max(1, ...) avoids dividing by zero for a size of 1.
        float ratioX = (sourceWidth - 1) / (float)Mathf.Max(1, width - 1);
        float ratioY = (sourceHeight - 1) / (float)Mathf.Max(1, height - 1);

        for (int y = 0; y < height; y++)
        {
            float fy = y * ratioY;
            int y0 = (int)fy;
            // Clamped so the last row and column don't read past the source.
            int y1 = Mathf.Min(y0 + 1, sourceHeight - 1);
            for (int x = 0; x < width; x++)
            {
                float fx = x * ratioX;
                int x0 = (int)fx;
                int x1 = Mathf.Min(x0 + 1, sourceWidth - 1);
                Color top = Color.Lerp(source[y0 * sourceWidth + x0], source[y0 * sourceWidth + x1], fx - x0);
                Color bottom = Color.Lerp(source[y1 * sourceWidth + x0], source[y1 * sourceWidth + x1], fx - x0);
                scaled[y * width + x] = Color.Lerp(top, bottom, fy - y0);
            }
        }

        // Resize comes before SetPixels because the array is sized for the new dimensions.
        texture.Resize(width, height);
        texture.SetPixels(scaled);
        texture.Apply();
    }
}
