/*
 * Runs RenderLoop on its own thread with a callback that records each FPS snapshot and cancels
 * after the second one. The test then checks that the loop returns and that exactly two snapshots
 * arrived in order.
 */
using Xunit;

namespace GpuBurnMax.Tests;

public class GpuBurnRendererTests
{
    [Fact]
    public void RenderLoopReportsFrameRatesUntilCancelled()
    {
        var snapshots = new List<FpsSnapshot>();
        using var cancellation = new CancellationTokenSource();
        using var renderer = new GpuBurnRenderer(new IntPtr(1), 1920, 1080, snapshot =>
        {
            snapshots.Add(snapshot);
            if (snapshots.Count == 2)
            {
                cancellation.Cancel();
            }
        });

        var renderThread = new Thread(() => renderer.RenderLoop(cancellation.Token));
        renderThread.Start();

        Assert.True(renderThread.Join(TimeSpan.FromSeconds(30)), "RenderLoop did not return after the cancel.");
        Assert.Equal(2, snapshots.Count);
        Assert.True(snapshots[1].FrameIndex > snapshots[0].FrameIndex);
        // FramesPerSecond is frames / seconds and FrameMilliseconds is milliseconds / frames, so
        // their product is 1000. For example, 50 frames in 0.5 s give 100 × 10.
        Assert.All(snapshots, snapshot => Assert.Equal(1000, snapshot.FramesPerSecond * snapshot.FrameMilliseconds, 6));
    }
}
