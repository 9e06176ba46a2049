/*
 * Runs Form1 on its own STA thread and waits until the form is shown. It then polls the window
 * title and the first control's text until both show a measured frame rate. Finally it sends an
 * Esc key-down message to the window procedure and expects the message loop, and with it the
 * thread, to end.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace GpuBurnMax.Tests;

public class Form1Tests
{
    [Fact]
    public void EscClosesTheFormAfterTheOverlayShowsMeasuredFps()
    {
        Form1? form = null;
        using var shown = new ManualResetEventSlim();
        var uiThread = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            form = new Form1();
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        });
        uiThread.SetApartmentState(ApartmentState.STA);
        uiThread.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));

        // Accepts text such as "FPS: 120.0 |   8.3 ms", with one or more spaces before each number
        // and exactly one decimal.
        var measured = new Regex(@"^FPS: +\d+\.\d \| +\d+\.\d ms$");
        DateTime deadline = DateTime.UtcNow.AddSeconds(60);
        (string Title, string Label) overlay;
        do
        {
            Thread.Sleep(100);
            // Read through Invoke because the form's text and controls belong to the UI thread.
            overlay = ((string, string))form!.Invoke(new Func<(string, string)>(() => (form.Text, form.Controls[0].Text)));
        }
        while (!(measured.IsMatch(overlay.Label) && overlay.Title.StartsWith("GpuBurnMax - FPS:")) && DateTime.UtcNow < deadline);
        Assert.Matches(measured, overlay.Label);
        Assert.StartsWith("GpuBurnMax - FPS:", overlay.Title);

        // Under Xvfb no window manager gives the form keyboard focus, so the Esc key-down message
        // (WM_KEYDOWN, 0x0100) goes straight to the form's window procedure.
        form.BeginInvoke(new Action(() =>
        {
            Message escape = Message.Create(form.Handle, 0x0100, (IntPtr)Keys.Escape, IntPtr.Zero);
            form.WindowTarget.OnMessage(ref escape);
        }));
        Assert.True(uiThread.Join(TimeSpan.FromSeconds(40)), "The message loop did not end after Esc.");
    }
}
