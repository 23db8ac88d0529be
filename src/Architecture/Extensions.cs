using System;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Architecture
{
    public static class StringExtensions
    {
        /// <summary>
        /// Ordinal, case ignored; two nulls are equal.
        /// </summary>
        public static bool EqualsEx(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Ordinal, case ignored; false when either is null.
        /// </summary>
        public static bool ContainsEx(this string value, string part)
        {
            return value != null && part != null && value.Contains(part, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }

    public static class CancellationExtensions
    {
        /// <summary>
        /// Cancels and disposes the old source, if any, and returns a new one.
        /// </summary>
        public static CancellationTokenSource RefreshEx(this CancellationTokenSource cts)
        {
            CancelAndDispose(cts);
            return new CancellationTokenSource();
        }

        /// <summary>
        /// As RefreshEx, with a new source that is also canceled when any of the tokens is.
        /// </summary>
        public static CancellationTokenSource RefreshAndLinkWithEx(this CancellationTokenSource cts, CancellationToken[] tokens)
        {
            CancelAndDispose(cts);
            return CancellationTokenSource.CreateLinkedTokenSource(tokens);
        }

        public static bool IsNullOrCanceled(this CancellationTokenSource cts)
        {
            return cts == null || cts.IsCancellationRequested;
        }

        /// <summary>
        /// A token is never null: CancellationToken.None counts as not canceled.
        /// </summary>
        public static bool IsNullOrCanceled(this CancellationToken token)
        {
            return token.IsCancellationRequested;
        }

        private static void CancelAndDispose(CancellationTokenSource cts)
        {
            cts?.Cancel();
            cts?.Dispose();
        }
    }

    public static class UnityExtensions
    {
        public static void DestroyChildren(this Transform transform)
        {
            for (var i = transform.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(transform.GetChild(i).gameObject);
            }
        }

        /// <summary>
        /// Also true for a destroyed object, which Unity's == compares equal to null.
        /// </summary>
        public static bool IsNull(this Object obj)
        {
            return obj == null;
        }

        /// <summary>
        /// A new texture of the given size, sampled bilinearly from the source, that is filtered
        /// with the given mode when drawn.
        /// </summary>
        public static Texture2D Scaled(this Texture2D source, int width, int height, FilterMode mode)
        {
            var pixels = new Color[width * height];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    pixels[y * width + x] = source.GetPixelBilinear((x + 0.5f) / width, (y + 0.5f) / height);
                }
            }

            var result = new Texture2D(width, height) { filterMode = mode };
            result.SetPixels(pixels);
            result.Apply();
            return result;
        }

        public static string EncodeToJPGBase64(this Texture2D texture)
        {
            return Convert.ToBase64String(texture.EncodeToJPG());
        }
    }
}
