using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EvriNix.Desktop.Patro
{
    /// <summary>
    /// Windows 10/11 blur behind a form through user32's SetWindowCompositionAttribute. Where the
    /// entry point is missing (older Windows, Mono) the call fails quietly and the form keeps its
    /// plain background.
    /// </summary>
    public static class AcrylicHelper
    {
        private const int ACCENT_ENABLE_BLURBEHIND = 3;
        private const int ACCENT_ENABLE_ACRYLICBLURBEHIND = 4;
        private const int WCA_ACCENT_POLICY = 19;

        [StructLayout(LayoutKind.Sequential)]
        private struct AccentPolicy
        {
            public int AccentState;
            public int AccentFlags;
            public int GradientColor;
            public int AnimationId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WindowCompositionAttributeData
        {
            public int Attribute;
            public IntPtr Data;
            public int SizeOfData;
        }

        [DllImport("user32.dll")]
        private static extern int SetWindowCompositionAttribute(IntPtr hwnd, ref WindowCompositionAttributeData data);

        /// <summary>
        /// The alpha of the tint is its opacity. plainBlur picks the plain blur instead of acrylic.
        /// </summary>
        public static void EnableGlassmorphism(Form form, Color tint, bool plainBlur)
        {
            IntPtr accentPtr = IntPtr.Zero;
            try
            {
                var accent = new AccentPolicy
                {
                    AccentState = plainBlur ? ACCENT_ENABLE_BLURBEHIND : ACCENT_ENABLE_ACRYLICBLURBEHIND,
                    // The accent colour is ABGR.
                    GradientColor = (tint.A << 24) | (tint.B << 16) | (tint.G << 8) | tint.R
                };
                int size = Marshal.SizeOf(accent);
                accentPtr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(accent, accentPtr, false);
                var data = new WindowCompositionAttributeData
                {
                    Attribute = WCA_ACCENT_POLICY,
                    Data = accentPtr,
                    SizeOfData = size
                };
                SetWindowCompositionAttribute(form.Handle, ref data);
            }
            catch { }
            finally
            {
                if (accentPtr != IntPtr.Zero) Marshal.FreeHGlobal(accentPtr);
            }
        }
    }
}
