using System;
using System.Windows.Forms;

namespace EvriNix.Desktop.Patro
{
    // The rest of TrayBannerForm (TrayBannerForm.cs): this part keeps a spot the pill was dragged to.
    public partial class TrayBannerForm : Form
    {
        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            // Save position dynamically if it has been moved (dragged)
            if (!isGhostMode && this.Visible && this.Location.X > 0 && this.Location.Y > 0)
            {
                var screen = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                int defaultX = screen.Right - this.Width - 10;
                int defaultY = screen.Bottom - this.Height - 6;
                
                // The form counts as custom-placed only when it is more than 20 px from the
                // default spot on either axis. For example, a working area with Right 1920, Bottom
                // 1040 and a 30 px tall, 150 px wide pill gives a default of (1760, 1004). A drop
                // at (1770, 1000) is not saved.
                if (Math.Abs(this.Location.X - defaultX) > 20 || Math.Abs(this.Location.Y - defaultY) > 20)
                {
                    settings.PillCustomX = this.Location.X;
                    settings.PillCustomY = this.Location.Y;
                    settings.Save();
                }
            }
        }
    }
}
