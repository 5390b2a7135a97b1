using ChromiumConcept.Util;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ChromiumConcept
{
    /// <summary>
    /// A borderless topmost window that covers one monitor and shows its id. It closes itself once
    /// Utils.ShowIdSlash is false again. The window lives on the main window's thread because
    /// Mono's Windows Forms cannot run windows on several threads at once.
    /// </summary>
    public class Splash
    {
        private readonly string _screenName;
        private readonly string _idText;
        private readonly Rectangle _bounds;

        public Splash(string screenName, string idText, Rectangle bounds)
        {
            _screenName = screenName;
            _idText = idText;
            _bounds = bounds;
        }

        /// <summary>
        /// Shows the window on the main window's thread and blocks until it has closed; returns at
        /// once when there is no shown main window
        /// </summary>
        public void ShowDialog()
        {
            var closed = new ManualResetEvent(false);
            var shown = false;
            var mainForm = Utils.MainForm;
            ThreadHelperClass.Run(mainForm, () =>
            {
                var form = new Form
                {
                    Text = _screenName,
                    FormBorderStyle = FormBorderStyle.None,
                    StartPosition = FormStartPosition.Manual,
                    Bounds = _bounds,
                    TopMost = true,
                    ShowInTaskbar = false,
                    BackColor = Color.Black
                };
                form.Controls.Add(new Label
                {
                    Text = _idText,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = Color.White,
                    Font = new Font(FontFamily.GenericSansSerif, 120, FontStyle.Bold)
                });

                var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (s, e) =>
                {
                    if (!Utils.ShowIdSlash)
                        form.Close();
                };
                // The window also closes with the main window, so that no caller waits for ever.
                FormClosedEventHandler mainClosed = (s, e) => form.Close();
                mainForm.FormClosed += mainClosed;
                form.FormClosed += (s, e) =>
                {
                    timer.Dispose();
                    mainForm.FormClosed -= mainClosed;
                    closed.Set();
                };
                form.Show();
                timer.Start();
                shown = true;
            });
            if (shown)
                closed.WaitOne();
        }
    }
}
