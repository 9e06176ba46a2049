// Stand-in for DirectML (DirectML.dll), which no Linux machine has. No operator computes anything:
// recorded dispatches are dropped, and binding tables keep nothing. The binding properties are small
// nonzero sizes, as a real GEMM's are, so that callers create and bind every buffer they would on a
// GPU. Only what DirectMLStressPass calls is here.
using Vortice.Direct3D12;

namespace Vortice.DirectML;

public static class DML
{
    public static IDMLDevice DMLCreateDevice(ID3D12Device device, CreateDeviceFlags flags) => new();
}

public sealed class IDMLDevice : ComObject
{
    /// <summary>
    /// The description is not checked here, so any shapes give an operator, whereas DirectML
    /// rejects a GEMM description whose tensor sizes do not agree.
    /// </summary>
    public IDMLOperator CreateOperator(GeneralMatrixMultiplyOperatorDescription description) => new();

    public IDMLCompiledOperator CompileOperator(IDMLOperator @operator) => new();

    public IDMLOperatorInitializer CreateOperatorInitializer(IDMLCompiledOperator[] operators) => new();

    public IDMLCommandRecorder CreateCommandRecorder() => new();

    public IDMLBindingTable CreateBindingTable(BindingTableDescription description) => new();
}

public sealed class IDMLOperator : ComObject
{
}

public abstract class IDMLDispatchable(BindingProperties bindingProperties) : ComObject
{
    public BindingProperties GetBindingProperties() => bindingProperties;
}

public sealed class IDMLCompiledOperator() : IDMLDispatchable(new BindingProperties(8, 256, 1024))
{
}

public sealed class IDMLOperatorInitializer() : IDMLDispatchable(new BindingProperties(4, 512, 0))
{
}

public sealed class IDMLCommandRecorder : ComObject
{
    public void RecordDispatch(ID3D12GraphicsCommandList4 commandList, IDMLDispatchable dispatchable, IDMLBindingTable bindingTable)
    {
    }
}

public sealed class IDMLBindingTable : ComObject
{
    public void Reset(BindingTableDescription description)
    {
    }

    public void BindInputs(BindingDescription[] bindings)
    {
    }

    public void BindOutputs(BindingDescription[] bindings)
    {
    }

    public void BindTemporaryResource(BindingDescription binding)
    {
    }

    public void BindPersistentResource(BindingDescription binding)
    {
    }
}

public readonly struct BindingProperties(uint requiredDescriptorCount, ulong temporaryResourceSize, ulong persistentResourceSize)
{
    public uint RequiredDescriptorCount { get; } = requiredDescriptorCount;

    public ulong TemporaryResourceSize { get; } = temporaryResourceSize;

    public ulong PersistentResourceSize { get; } = persistentResourceSize;
}

public struct BindingTableDescription
{
    public IDMLDispatchable Dispatchable;
    public CpuDescriptorHandle CPUDescriptorHandle;
    public GpuDescriptorHandle GPUDescriptorHandle;
    public uint SizeInDescriptors;
}

public struct BufferBinding
{
    public ID3D12Resource Buffer;
    public ulong Offset;
    public ulong SizeInBytes;

    public static explicit operator BindingDescription(BufferBinding binding) => new(binding);
}

public readonly struct BindingDescription(BufferBinding bufferBinding)
{
    private readonly BufferBinding _bufferBinding = bufferBinding;
}

public struct BufferTensorDescription
{
    public TensorDataType DataType;
    public TensorFlags Flags;
    public uint[] Sizes;
    public ulong TotalTensorSizeInBytes;

    // Packed elements, rounded up to whole 4-byte words as DirectML sizes its buffers.
    public readonly ulong CalculateMinimumImpliedSize()
    {
        ulong elementSize = DataType switch
        {
            TensorDataType.Float16 => 2,
            _ => throw new NotSupportedException($"Tensor data type {DataType}")
        };
        ulong size = Sizes.Aggregate(elementSize, (product, dimension) => product * dimension);
        return (size + 3) & ~3UL;
    }
}

public struct GeneralMatrixMultiplyOperatorDescription
{
    public BufferTensorDescription ATensor;
    public BufferTensorDescription BTensor;
    public BufferTensorDescription? CTensor;
    public BufferTensorDescription OutputTensor;
    public MatrixTransform TransformA;
    public MatrixTransform TransformB;
    public float Alpha;
    public float Beta;
}

public enum CreateDeviceFlags
{
    None
}

public enum TensorDataType
{
    Float16
}

public enum TensorFlags
{
    None
}

public enum MatrixTransform
{
    None
}
