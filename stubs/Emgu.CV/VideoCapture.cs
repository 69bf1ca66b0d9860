// Stand-in for Emgu.CV, which is not served here: only what FrmReloj.BtMarcar_ClickAsync calls.
// It stands for a camera that is not attached, so QueryFrame never yields a frame and the punch
// takes the placeholder image.
using System;

namespace Emgu.CV
{
    public class VideoCapture : IDisposable
    {
        public enum API
        {
            DShow
        }

        public VideoCapture(int camIndex, API captureApi)
        {
        }

        /// <summary>
        /// No camera is attached, so there is no frame.
        /// </summary>
        public Mat QueryFrame()
        {
            return null;
        }

        public void Dispose()
        {
        }
    }

    public class Mat
    {
        public void Save(string fileName)
        {
            throw new NotSupportedException("No camera frame to save.");
        }
    }
}
