using System.Diagnostics;
using Vortice.Direct3D12;
using Vortice.DXGI;

namespace GpuBurnMax;

/// <summary>
/// Draws frames into the form's window with Direct3D 12 as fast as presentation allows, while a
/// DirectML GEMM runs on the same device, so that graphics and tensor work load the GPU together.
/// Each frame waits on the renderer's own fence, so one command allocator is enough.
/// </summary>
internal sealed class GpuBurnRenderer : IDisposable
{
    // Two back buffers are the fewest that a flip-model swap chain allows.
    private const uint BufferCount = 2;

    // The form is told the frame rate over each interval of about half a second.
    private static readonly TimeSpan FpsInterval = TimeSpan.FromMilliseconds(500);

    private readonly Action<FpsSnapshot> _fpsUpdated;
    private readonly ID3D12Device _device;
    private readonly ID3D12CommandQueue _queue;
    private readonly IDXGIFactory4 _factory;
    private readonly IDXGISwapChain3 _swapChain;
    private readonly ID3D12DescriptorHeap _renderTargetViewHeap;
    private readonly uint _renderTargetViewDescriptorSize;
    private readonly ID3D12Resource[] _backBuffers = new ID3D12Resource[BufferCount];
    private readonly ID3D12CommandAllocator _allocator;
    private readonly ID3D12GraphicsCommandList4 _commandList;
    private readonly ID3D12Fence _fence;
    private readonly AutoResetEvent _fenceEvent = new(false);
    private ulong _fenceValue;
    private readonly DirectMLStressPass _stressPass;

    /// <summary>
    /// Creates the device, a swap chain of width x height on the window, and the DirectML pass on
    /// the same device. Blocks until that pass has uploaded its operands and run its initializer.
    /// </summary>
    public GpuBurnRenderer(IntPtr hwnd, int width, int height, Action<FpsSnapshot> fpsUpdated)
    {
        _fpsUpdated = fpsUpdated;
        _device = D3D12.D3D12CreateDevice(FeatureLevel.Level_11_0);

        // The swap chain presents through this queue, so it has to be a direct (graphics) queue.
        _queue = _device.CreateCommandQueue(new CommandQueueDescription(CommandListType.Direct));
        _factory = DXGI.CreateDXGIFactory2(false);
        SwapChainDescription1 swapChainDescription = new()
        {
            Width = (uint)width,
            Height = (uint)height,
            Format = Format.R8G8B8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            BufferUsage = Usage.RenderTargetOutput,
            BufferCount = BufferCount,
            SwapEffect = SwapEffect.FlipDiscard
        };
        _swapChain = _factory.CreateSwapChainForHwnd(_queue, hwnd, swapChainDescription);

        // One render-target view per back buffer. Render-target heaps are never shader visible.
        _renderTargetViewHeap = _device.CreateDescriptorHeap(new DescriptorHeapDescription
        {
            Type = DescriptorHeapType.RenderTargetView,
            DescriptorCount = BufferCount,
            Flags = DescriptorHeapFlags.None
        });
        _renderTargetViewDescriptorSize = _device.GetDescriptorHandleIncrementSize(DescriptorHeapType.RenderTargetView);
        for (uint i = 0; i < BufferCount; i++)
        {
            _backBuffers[i] = _swapChain.GetBuffer(i);
            _device.CreateRenderTargetView(_backBuffers[i], GetRenderTargetView(i));
        }

        _allocator = _device.CreateCommandAllocator(CommandListType.Direct);
        _commandList = _device.CreateCommandList<ID3D12GraphicsCommandList4>(CommandListType.Direct, _allocator, null);
        // Closed right after creation so that every frame can follow the same Reset, record, Close
        // pattern.
        _commandList.Close();
        _fence = _device.CreateFence(0, FenceFlags.None);

        _stressPass = new DirectMLStressPass(_device);
    }

    /// <summary>
    /// Renders until cancelled. Exceptions are not caught here: the caller shows them.
    /// </summary>
    public void RenderLoop(CancellationToken cancellationToken)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        TimeSpan intervalStart = TimeSpan.Zero;
        ulong frameIndex = 0;
        ulong intervalStartFrame = 0;

        while (!cancellationToken.IsCancellationRequested)
        {
            // Queues the next GEMM batch on the compute queue, so it runs while this frame renders.
            _stressPass.Dispatch();
            RenderFrame();
            frameIndex++;

            TimeSpan elapsed = stopwatch.Elapsed - intervalStart;
            if (elapsed >= FpsInterval)
            {
                ulong frames = frameIndex - intervalStartFrame;
                _fpsUpdated(new FpsSnapshot(frames / elapsed.TotalSeconds, elapsed.TotalMilliseconds / frames, frameIndex));
                intervalStart += elapsed;
                intervalStartFrame = frameIndex;
            }
        }
    }

    private void RenderFrame()
    {
        uint backBufferIndex = _swapChain.GetCurrentBackBufferIndex();
        ID3D12Resource backBuffer = _backBuffers[backBufferIndex];

        _allocator.Reset();
        _commandList.Reset(_allocator);
        _commandList.ResourceBarrierTransition(backBuffer, ResourceStates.Present, ResourceStates.RenderTarget);
        _commandList.ClearRenderTargetView(GetRenderTargetView(backBufferIndex), Color.Black);
        _commandList.ResourceBarrierTransition(backBuffer, ResourceStates.RenderTarget, ResourceStates.Present);
        _commandList.Close();
        _queue.ExecuteCommandList(_commandList);

        // A sync interval of 0 presents at once instead of waiting for vertical sync.
        _swapChain.Present(0);

        // The next frame resets the allocator, which is only allowed once this frame has finished.
        WaitForGpu();
    }

    private CpuDescriptorHandle GetRenderTargetView(uint index) =>
        _renderTargetViewHeap.GetCPUDescriptorHandleForHeapStart().Offset((int)index, _renderTargetViewDescriptorSize);

    private void WaitForGpu()
    {
        _queue.Signal(_fence, ++_fenceValue);
        if (_fence.CompletedValue < _fenceValue)
        {
            _fence.SetEventOnCompletion(_fenceValue, _fenceEvent);
            _fenceEvent.WaitOne();
        }
    }

    public void Dispose()
    {
        // Nothing may be released while the graphics queue still uses it.
        WaitForGpu();

        _stressPass.Dispose();
        foreach (ID3D12Resource backBuffer in _backBuffers)
        {
            backBuffer.Dispose();
        }

        _renderTargetViewHeap.Dispose();
        _swapChain.Dispose();
        _factory.Dispose();
        _commandList.Dispose();
        _allocator.Dispose();
        _queue.Dispose();
        _fence.Dispose();
        _device.Dispose();
        _fenceEvent.Dispose();
    }
}
