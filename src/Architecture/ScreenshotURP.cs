using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Architecture
{
    /// <summary>
    /// Screenshots for save previews.
    /// </summary>
    public static class ScreenshotURP
    {
        /// <summary>
        /// Captures the screen once the frame is drawn; doubleResolution captures at twice the
        /// screen's size.
        /// </summary>
        public static async UniTask<Texture2D> TakeScreenshotTexture2DFromNonBaseRenderTypeAsync(bool doubleResolution)
        {
            await UniTask.DelayFrame(1);
            return ScreenCapture.CaptureScreenshotAsTexture(doubleResolution ? 2 : 1);
        }
    }
}
