// Stand-in for DXGI (dxgi.dll), which no Linux machine has. A swap chain shows nothing: Present
// only moves on to the next back buffer, as a flip-model swap chain does. Only what GpuBurnRenderer
// calls is here.
using Vortice.Direct3D12;

namespace Vortice.DXGI;

public static class DXGI
{
    public static IDXGIFactory4 CreateDXGIFactory2(bool debug) => new();
}

public sealed class IDXGIFactory4 : ComObject
{
    public IDXGISwapChain3 CreateSwapChainForHwnd(ID3D12CommandQueue queue, IntPtr hwnd, SwapChainDescription1 description) =>
        new(description);
}

public sealed class IDXGISwapChain3(SwapChainDescription1 description) : ComObject
{
    private uint _presentCount;

    public ID3D12Resource GetBuffer(uint index) =>
        new(ResourceDescription.Buffer((ulong)description.Width * description.Height * 4));

    public uint GetCurrentBackBufferIndex() => _presentCount % description.BufferCount;

    public void Present(uint syncInterval) => _presentCount++;
}

public struct SwapChainDescription1
{
    public uint Width;
    public uint Height;
    public Format Format;
    public SampleDescription SampleDescription;
    public Usage BufferUsage;
    public uint BufferCount;
    public SwapEffect SwapEffect;
}

public readonly struct SampleDescription(uint count, uint quality)
{
    private readonly uint _count = count;
    private readonly uint _quality = quality;
}

public enum Format
{
    R8G8B8A8_UNorm
}

public enum Usage
{
    RenderTargetOutput
}

public enum SwapEffect
{
    FlipDiscard
}
