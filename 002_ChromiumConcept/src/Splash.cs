using ChromiumConcept.Util;
using System.Drawing;
using System.Windows.Forms;

namespace ChromiumConcept
{
    /// <summary>
    /// A borderless topmost window that covers one monitor and shows its id. It closes itself once
    /// Utils.ShowIdSlash is false again.
    /// </summary>
    public class Splash : Form
    {
        private readonly Timer _timer = new Timer { Interval = 100 };

        public Splash(string screenName, string idText, Rectangle bounds)
        {
            Text = screenName;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = bounds;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            Controls.Add(new Label
            {
                Text = idText,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.White,
                Font = new Font(FontFamily.GenericSansSerif, 120, FontStyle.Bold)
            });

            _timer.Tick += (s, e) =>
            {
                if (!Utils.ShowIdSlash)
                {
                    _timer.Stop();
                    Close();
                }
            };
            _timer.Start();
        }
    }
}
