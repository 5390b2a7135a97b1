/*
 * Builds the main window, in which a browser filling the form loads html/index.html from the
 * application folder and exposes a FrontEndInteraction, given the browser and this form, to the
 * page as frontEndInteraction.
 */
using CefSharp.WinForms;
using ChromiumConcept.BusinessLayer;
using ChromiumConcept.Util;
using System;
using System.IO;
using System.Windows.Forms;

namespace ChromiumConcept
{
    /// <summary>
    /// The main window: hosts the browser on the page and binds FrontEndInteraction to it
    /// </summary>
    public class Index : Form
    {
        private readonly ChromiumWebBrowser _browser;

        public Index()
        {
            Text = "UsbWall";
            Width = 1024;
            Height = 768;
            Utils.MainForm = this;

            var page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "html", "index.html");
            _browser = new ChromiumWebBrowser(new Uri(page).AbsoluteUri) { Dock = DockStyle.Fill };
            // ChromiumWebBrowser starts reading the page's calls on handle creation only when an
            // object is already registered, so this must happen before the form is shown.
            _browser.RegisterJsObject("frontEndInteraction", new FrontEndInteraction(_browser, this));
            Controls.Add(_browser);
        }
    }
}
