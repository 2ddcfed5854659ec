/*
 * Stand-in for the WebView2 WinForms control off Windows, with only the members that the player uses.
 * It shows the headless page as a picture: the page's viewport follows the control's size, the control
 * paints a capture of the page after each load, script, click and resize, and a left click on the
 * control is passed to the page at the same point.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Image capture;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 core = await CoreWebView2.StartAsync(environment);
            core.Changed = ShowPage;
            CoreWebView2 = core;
            OnSizeChanged(EventArgs.Empty);
        }

        private async void ShowPage()
        {
            try
            {
                Image old = capture;
                capture = Image.FromStream(new MemoryStream(Convert.FromBase64String((string)(await CoreWebView2.Send("Page.captureScreenshot"))["data"])));
                old?.Dispose();
                Invalidate();
            }
            catch (Exception) { }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (CoreWebView2 == null || Width == 0 || Height == 0) return;
            CoreWebView2.Send("Emulation.setDeviceMetricsOverride", new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false }).ContinueWith(t => BeginInvoke((Action)ShowPage));
        }

        protected override async void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (CoreWebView2 == null || e.Button != MouseButtons.Left) return;
            try
            {
                foreach (string type in new[] { "mousePressed", "mouseReleased" })
                    await CoreWebView2.Send("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = "left", clickCount = 1 });
                ShowPage();
            }
            catch (Exception) { }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (capture != null) e.Graphics.DrawImage(capture, 0, 0, capture.Width, capture.Height);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
