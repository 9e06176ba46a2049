// Stand-in for Direct3D 12 (d3d12.dll), which no Linux machine has; it is no GPU. Work submitted to
// a queue counts as finished at once, so a fence reaches each signaled value when it is signaled.
// Resources keep their size and nothing else, and command lists record nothing. Only what
// DirectMLStressPass and GpuBurnRenderer call is here.
using System.Drawing;

namespace Vortice.Direct3D12;

public abstract class ComObject : IDisposable
{
    /// <summary>
    /// Releases nothing in this stub, unlike Vortice's ComObject, whose Dispose releases the
    /// underlying COM reference.
    /// </summary>
    public void Dispose()
    {
    }
}

public static class D3D12
{
    /// <summary>
    /// The feature level is ignored and a device is always returned, whereas Direct3D 12 fails
    /// device creation when no adapter supports that level.
    /// </summary>
    public static ID3D12Device D3D12CreateDevice(FeatureLevel minimumFeatureLevel) => new();
}

public sealed class ID3D12Device : ComObject
{
    public ID3D12CommandQueue CreateCommandQueue(CommandQueueDescription description) => new();

    public ID3D12CommandAllocator CreateCommandAllocator(CommandListType type) => new();

    public T CreateCommandList<T>(CommandListType type, ID3D12CommandAllocator allocator, ID3D12PipelineState? initialState)
        where T : ID3D12GraphicsCommandList4, new() => new();

    public ID3D12Fence CreateFence(ulong initialValue, FenceFlags flags) => new(initialValue);

    public ID3D12DescriptorHeap CreateDescriptorHeap(DescriptorHeapDescription description) => new();

    public ID3D12Resource CreateCommittedResource(
        HeapProperties heapProperties,
        HeapFlags heapFlags,
        ResourceDescription description,
        ResourceStates initialState) => new(description);

    /// <summary>
    /// A fixed 32 for every heap type, whereas Direct3D 12 returns a size that depends on the
    /// driver and the heap type.
    /// </summary>
    public uint GetDescriptorHandleIncrementSize(DescriptorHeapType type) => 32;

    public void CreateRenderTargetView(ID3D12Resource resource, CpuDescriptorHandle destination)
    {
    }
}

public sealed class ID3D12CommandQueue : ComObject
{
    public void ExecuteCommandList(ID3D12GraphicsCommandList4 commandList)
    {
    }

    public void Signal(ID3D12Fence fence, ulong value) => fence.Signal(value);
}

public sealed class ID3D12Fence : ComObject
{
    private readonly List<(ulong Value, EventWaitHandle Event)> _pendingEvents = [];
    private ulong _completedValue;

    internal ID3D12Fence(ulong initialValue) => _completedValue = initialValue;

    public ulong CompletedValue
    {
        get
        {
            lock (_pendingEvents)
            {
                return _completedValue;
            }
        }
    }

    public void SetEventOnCompletion(ulong value, EventWaitHandle completionEvent)
    {
        lock (_pendingEvents)
        {
            _pendingEvents.Add((value, completionEvent));
            SetReachedEvents();
        }
    }

    internal void Signal(ulong value)
    {
        lock (_pendingEvents)
        {
            _completedValue = value;
            SetReachedEvents();
        }
    }

    private void SetReachedEvents()
    {
        foreach ((ulong value, EventWaitHandle completionEvent) in _pendingEvents)
        {
            if (value <= _completedValue)
            {
                completionEvent.Set();
            }
        }

        _pendingEvents.RemoveAll(pending => pending.Value <= _completedValue);
    }
}

public sealed class ID3D12CommandAllocator : ComObject
{
    public void Reset()
    {
    }
}

public sealed class ID3D12PipelineState : ComObject
{
}

public class ID3D12GraphicsCommandList4 : ComObject
{
    public void Reset(ID3D12CommandAllocator allocator)
    {
    }

    public void Close()
    {
    }

    public void CopyResource(ID3D12Resource destination, ID3D12Resource source)
    {
    }

    public void ResourceBarrierTransition(
        ID3D12Resource resource,
        ResourceStates stateBefore,
        ResourceStates stateAfter,
        uint subresource = uint.MaxValue,
        ResourceBarrierFlags flags = ResourceBarrierFlags.None)
    {
    }

    public void SetDescriptorHeaps(uint count, ID3D12DescriptorHeap[] descriptorHeaps)
    {
    }

    public void ClearRenderTargetView(CpuDescriptorHandle renderTargetView, Color color)
    {
    }
}

public sealed class ID3D12DescriptorHeap : ComObject
{
    /// <summary>
    /// Every heap starts at the same default handle in this stub, while Direct3D 12 gives each heap
    /// its own start, so handles from different heaps can be equal here.
    /// </summary>
    public CpuDescriptorHandle GetCPUDescriptorHandleForHeapStart() => default;

    public GpuDescriptorHandle GetGPUDescriptorHandleForHeapStart() => default;
}

public sealed class ID3D12Resource : ComObject
{
    private readonly ResourceDescription _description;

    internal ID3D12Resource(ResourceDescription description) => _description = description;

    public void SetData<T>(T[] data, uint subresource)
    {
    }
}

public readonly struct CpuDescriptorHandle
{
    private readonly ulong _pointer;

    private CpuDescriptorHandle(ulong pointer) => _pointer = pointer;

    public CpuDescriptorHandle Offset(int offsetInDescriptors, uint descriptorIncrementSize) =>
        new(_pointer + (ulong)offsetInDescriptors * descriptorIncrementSize);
}

public readonly struct GpuDescriptorHandle
{
}

public readonly struct CommandQueueDescription(CommandListType type)
{
    private readonly CommandListType _type = type;
}

public struct DescriptorHeapDescription
{
    public DescriptorHeapType Type;
    public uint DescriptorCount;
    public DescriptorHeapFlags Flags;
}

public readonly struct HeapProperties
{
    public static HeapProperties DefaultHeapProperties => default;

    public static HeapProperties UploadHeapProperties => default;
}

public readonly struct ResourceDescription
{
    private readonly ulong _width;

    private ResourceDescription(ulong width) => _width = width;

    public static ResourceDescription Buffer(ulong sizeInBytes, ResourceFlags flags = ResourceFlags.None) => new(sizeInBytes);
}

public enum FeatureLevel
{
    Level_11_0
}

public enum CommandListType
{
    Direct,
    Compute
}

public enum FenceFlags
{
    None
}

public enum HeapFlags
{
    None
}

public enum ResourceFlags
{
    None,
    AllowUnorderedAccess
}

public enum ResourceStates
{
    Present,
    RenderTarget,
    UnorderedAccess,
    CopyDest,
    GenericRead
}

public enum ResourceBarrierFlags
{
    None
}

public enum DescriptorHeapType
{
    ConstantBufferViewShaderResourceViewUnorderedAccessView,
    RenderTargetView
}

public enum DescriptorHeapFlags
{
    None,
    ShaderVisible
}
