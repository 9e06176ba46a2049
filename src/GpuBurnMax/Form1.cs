/*
 * Hosts a fixed 1920 x 1080 window whose native handle drives a GpuBurnRenderer on a background
 * thread, and shows its FPS reports in the caption and an overlay label. The thread starts when
 * the form is shown and runs until a cancellation token is cancelled on closing, which waits up to
 * 30 seconds for it. Renderer failures and FPS updates are marshaled to the UI thread with
 * BeginInvoke.
 */
namespace GpuBurnMax;

/// <summary>
/// Carries one FPS report from the renderer to the UI; FrameIndex is not displayed.
/// </summary>
internal readonly record struct FpsSnapshot(
    double FramesPerSecond,
    double FrameMilliseconds,
    ulong FrameIndex);

public sealed class Form1 : Form
{
    private readonly Label _fpsLabel;
    private CancellationTokenSource? _cancellationTokenSource;
    private Thread? _renderThread;

    public Form1()
    {
        Text = "GpuBurnMax";
        ClientSize = new Size(1920, 1080);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.Black;
        KeyPreview = true;

        _fpsLabel = new Label
        {
            AutoSize = true,
            BackColor = Color.FromArgb(220, 0, 0, 0),
            ForeColor = Color.Lime,
            Font = new Font(FontFamily.GenericMonospace, 11.0f, FontStyle.Bold),
            Location = new Point(12, 12),
            Padding = new Padding(8, 5, 8, 5),
            Text = "FPS: --.- | --.- ms"
        };

        Controls.Add(_fpsLabel);
        _fpsLabel.BringToFront();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);

        // Guards against starting a second render thread.
        if (_renderThread is not null)
        {
            return;
        }

        Cursor.Hide();

        _cancellationTokenSource = new CancellationTokenSource();
        // The handle is read here on the UI thread and passed by value, so the render thread never
        // touches the form's Handle property.
        IntPtr hwnd = Handle;
        _renderThread = new Thread(() => RenderLoop(hwnd, _cancellationTokenSource.Token))
        {
            IsBackground = true,
            Name = "GpuBurnRenderer"
        };
        _renderThread.Start();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape)
        {
            Close();
            return;
        }

        base.OnKeyDown(e);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _cancellationTokenSource?.Cancel();

        if (_renderThread is not null && _renderThread.IsAlive)
        {
            // If the thread is still running after 30 seconds, the close is cancelled, leaving the
            // form open and the cursor hidden.
            if (!_renderThread.Join(TimeSpan.FromSeconds(30)))
            {
                e.Cancel = true;
                return;
            }
        }

        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
        _renderThread = null;
        Cursor.Show();
        base.OnFormClosing(e);
    }

    private void RenderLoop(IntPtr hwnd, CancellationToken cancellationToken)
    {
        try
        {
            using var renderer = new GpuBurnRenderer(hwnd, 1920, 1080, OnFpsUpdated);
            renderer.RenderLoop(cancellationToken);
        }
        catch (Exception ex)
        {
            try
            {
                // Runs on the render thread, so the message box and Close are queued to the UI
                // thread.
                BeginInvoke(new Action(() =>
                {
                    MessageBox.Show(this, ex.ToString(), "GpuBurnMax", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Close();
                }));
            }
            catch
            {
                // The form may already be gone during shutdown.
            }
        }
    }

    private void OnFpsUpdated(FpsSnapshot snapshot)
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        try
        {
            BeginInvoke(new Action(() =>
            {
                // Each value is right-aligned to five characters with one decimal, so 59.94 shows
                // as 59.9 with a leading space.
                string formattedFps = $"FPS: {snapshot.FramesPerSecond,5:0.0} | {snapshot.FrameMilliseconds,5:0.0} ms";
                Text = $"GpuBurnMax - {formattedFps}";
                _fpsLabel.Text = formattedFps;
                _fpsLabel.BringToFront();
            }));
        }
        catch
        {
            // Rendering can still shut down safely after the form starts closing.
        }
    }
}
