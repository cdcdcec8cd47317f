using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DorriVik
{
    /// <summary>
    /// The layer under the launcher window: it draws the background, stretched to the window's
    /// size, stays behind the window (which it owns) and follows it when it moves.
    /// </summary>
    public class Skin : Form
    {
        public Skin(Form1 main)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackgroundImage = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Resource", "downloadBg.jpg"));
            BackgroundImageLayout = ImageLayout.Stretch;
            Size = main.Size;
            main.Owner = this;
            main.LocationChanged += delegate { Location = main.Location; };
            main.Shown += delegate { main.BringToFront(); };
        }
    }
}
