/*
 * Builds a square FP16 matrix multiply with DirectML on a caller-supplied D3D12 device and replays
 * it on a private compute queue. The constructor creates the queue, command list and fence, and
 * compiles the operator. It then allocates operand and scratch buffers, uploads fixed input
 * patterns and runs the operator initializer, blocking until each GPU step finishes. Afterwards
 * Dispatch submits a batch without waiting, and Wait blocks on the fence for the latest batch. All
 * submissions share one allocator, command list and binding table, so each must finish before the
 * next is recorded; Dispose waits before releasing everything.
 */
using Vortice.Direct3D12;
using Vortice.DirectML;

namespace GpuBurnMax;

/// <summary>
/// Runs a large DirectML GEMM on the same native D3D12 device used for rendering.
/// The pass uses its own command allocator, command list, and fence so tensor work
/// can be synchronized independently from graphics work.
/// </summary>
internal sealed class DirectMLStressPass : IDisposable
{
    private readonly ID3D12Device _device;
    private readonly ID3D12CommandQueue _queue;
    private readonly ID3D12CommandAllocator _allocator;
    private readonly ID3D12GraphicsCommandList4 _commandList;
    private readonly ID3D12Fence _fence;
    /// <summary>
    /// Auto-reset, so each completed wait leaves it unsignaled for the next SetEventOnCompletion
    /// call.
    /// </summary>
    private readonly AutoResetEvent _fenceEvent = new(false);
    /// <summary>
    /// Last value signaled on _queue; the fence is created at 0 and every signal increments this
    /// first, so a CompletedValue below it means work is still pending.
    /// </summary>
    private ulong _fenceValue;

    private readonly IDMLDevice _dmlDevice;
    private readonly IDMLCompiledOperator _compiledOperator;
    private readonly IDMLOperatorInitializer _initializer;
    private readonly IDMLCommandRecorder _commandRecorder;
    private readonly IDMLBindingTable _bindingTable;
    private readonly DescriptorHeapDescription _descriptorHeapDescription;
    private readonly ID3D12DescriptorHeap _descriptorHeap;

    private readonly ID3D12Resource _inputA;
    private readonly ID3D12Resource _inputB;
    private readonly ID3D12Resource _output;
    private readonly ID3D12Resource? _temporaryResource;
    private readonly ID3D12Resource? _persistentResource;
    private readonly BufferBinding _inputABinding;
    private readonly BufferBinding _inputBBinding;
    private readonly BufferBinding _outputBinding;
    private readonly BufferBinding? _temporaryBinding;
    private readonly BufferBinding? _persistentBinding;
    /// <summary>
    /// Not readonly because Dispatchable is swapped between the initializer and the compiled
    /// operator before each Reset of the single binding table.
    /// </summary>
    private BindingTableDescription _bindingTableDescription;

    public DirectMLStressPass(ID3D12Device device)
    {
        _device = device;

        // Command submission resources for DirectML dispatches.
        _queue = _device.CreateCommandQueue(new CommandQueueDescription(CommandListType.Compute));
        _allocator = _device.CreateCommandAllocator(CommandListType.Compute);
        _commandList = _device.CreateCommandList<ID3D12GraphicsCommandList4>(
            CommandListType.Compute,
            _allocator,
            null);
        // Command lists are created open; closing it here lets every later recording start with
        // the same allocator and list Reset sequence.
        _commandList.Close();
        _fence = _device.CreateFence(0, FenceFlags.None);

        // Create the DirectML device on the shared D3D12 device.
        _dmlDevice = DML.DMLCreateDevice(_device, CreateDeviceFlags.None);

        // Element count of one 8192 x 8192 operand, used for the CPU-side staging arrays.
        int matrixSize = 8192 * 8192;
        uint[] tensorSizes = [8192, 8192];
        BufferTensorDescription tensorDescription = new()
        {
            DataType = TensorDataType.Float16,
            Flags = TensorFlags.None,
            Sizes = tensorSizes
        };
        // For two-byte Float16 elements this is 8192 * 8192 * 2 = 134,217,728 bytes, the size of
        // every operand, output and upload buffer below.
        tensorDescription.TotalTensorSizeInBytes = tensorDescription.CalculateMinimumImpliedSize();

        // Square FP16 GEMM: C = A * B.
        GeneralMatrixMultiplyOperatorDescription gemmDescription = default;
        gemmDescription.ATensor = tensorDescription;
        gemmDescription.BTensor = tensorDescription;
        gemmDescription.CTensor = null;
        gemmDescription.OutputTensor = tensorDescription;
        gemmDescription.TransformA = MatrixTransform.None;
        gemmDescription.TransformB = MatrixTransform.None;
        gemmDescription.Alpha = 1;
        // With no C tensor and Beta 0, the output is exactly A * B scaled by Alpha 1.
        gemmDescription.Beta = 0;

        using IDMLOperator gemmOperator = _dmlDevice.CreateOperator(gemmDescription);
        _compiledOperator = _dmlDevice.CompileOperator(gemmOperator);
        _initializer = _dmlDevice.CreateOperatorInitializer([_compiledOperator]);
        _commandRecorder = _dmlDevice.CreateCommandRecorder();

        // Size one descriptor heap for the initializer and compiled operator.
        BindingProperties initializerBindingProperties = _initializer.GetBindingProperties();
        BindingProperties operatorBindingProperties = _compiledOperator.GetBindingProperties();

        // Initializer and operator share one heap because they are never bound at once: the
        // binding table is reset onto one or the other before each recording, so the larger count
        // suffices.
        uint requiredDescriptorCount = Math.Max(
            initializerBindingProperties.RequiredDescriptorCount,
            operatorBindingProperties.RequiredDescriptorCount);

        _descriptorHeapDescription = new DescriptorHeapDescription
        {
            Type = DescriptorHeapType.ConstantBufferViewShaderResourceViewUnorderedAccessView,
            DescriptorCount = requiredDescriptorCount,
            Flags = DescriptorHeapFlags.ShaderVisible
        };
        _descriptorHeap = _device.CreateDescriptorHeap(_descriptorHeapDescription);

        _bindingTableDescription = default;
        _bindingTableDescription.Dispatchable = _initializer;
        _bindingTableDescription.CPUDescriptorHandle = _descriptorHeap.GetCPUDescriptorHandleForHeapStart();
        _bindingTableDescription.GPUDescriptorHandle = _descriptorHeap.GetGPUDescriptorHandleForHeapStart();
        _bindingTableDescription.SizeInDescriptors = requiredDescriptorCount;
        _bindingTable = _dmlDevice.CreateBindingTable(_bindingTableDescription);

        // Temporary and persistent buffers sized from the binding properties.
        ulong temporarySize = Math.Max(
            initializerBindingProperties.TemporaryResourceSize,
            operatorBindingProperties.TemporaryResourceSize);

        // Persistent size comes only from the compiled operator: the initializer writes this
        // buffer as its output and each execution binds it as its persistent resource, so both
        // must refer to the same buffer.
        ulong persistentSize = operatorBindingProperties.PersistentResourceSize;

        // Either buffer may be unneeded; a zero size leaves the resource and binding null, and
        // both bind methods then skip them.
        if (temporarySize > 0)
        {
            _temporaryResource = _device.CreateCommittedResource(
                HeapProperties.DefaultHeapProperties,
                HeapFlags.None,
                ResourceDescription.Buffer(temporarySize, ResourceFlags.AllowUnorderedAccess),
                ResourceStates.UnorderedAccess);

            _temporaryBinding = new BufferBinding { Buffer = _temporaryResource, Offset = 0, SizeInBytes = temporarySize };
        }

        if (persistentSize > 0)
        {
            _persistentResource = _device.CreateCommittedResource(
                HeapProperties.DefaultHeapProperties,
                HeapFlags.None,
                ResourceDescription.Buffer(persistentSize, ResourceFlags.AllowUnorderedAccess),
                ResourceStates.UnorderedAccess);

            _persistentBinding = new BufferBinding { Buffer = _persistentResource, Offset = 0, SizeInBytes = persistentSize };
        }

        // Allocate the DirectML operands as default-heap UAV buffers.
        _inputA = _device.CreateCommittedResource(
            HeapProperties.DefaultHeapProperties,
            HeapFlags.None,
            ResourceDescription.Buffer(tensorDescription.TotalTensorSizeInBytes, ResourceFlags.AllowUnorderedAccess),
            ResourceStates.CopyDest);

        // Operands start in CopyDest so the upload copies below can target them without a barrier
        // first.
        _inputB = _device.CreateCommittedResource(
            HeapProperties.DefaultHeapProperties,
            HeapFlags.None,
            ResourceDescription.Buffer(tensorDescription.TotalTensorSizeInBytes, ResourceFlags.AllowUnorderedAccess),
            ResourceStates.CopyDest);

        // The output starts directly in UnorderedAccess because nothing is copied into it.
        _output = _device.CreateCommittedResource(
            HeapProperties.DefaultHeapProperties,
            HeapFlags.None,
            ResourceDescription.Buffer(tensorDescription.TotalTensorSizeInBytes, ResourceFlags.AllowUnorderedAccess),
            ResourceStates.UnorderedAccess);

        // Fill both operands with normalized nonzero patterns to avoid sparse cheap work.
        Half[] inputAData = GC.AllocateUninitializedArray<Half>(matrixSize);
        Half[] inputBData = GC.AllocateUninitializedArray<Half>(matrixSize);
        // Values cycle with periods 97 and 131, e.g. i = 96 gives A = 0.5 + 96/97 ≈ 1.49; A stays
        // in [0.5, 1.5) and B in [0.25, 1.25), well within Float16 range.
        for (int i = 0; i < matrixSize; i++)
        {
            inputAData[i] = (Half)(0.5f + i % 97 / 97.0f);
            inputBData[i] = (Half)(0.25f + i % 131 / 131.0f);
        }

        using ID3D12Resource inputAUploadBuffer = _device.CreateCommittedResource(
            HeapProperties.UploadHeapProperties,
            HeapFlags.None,
            ResourceDescription.Buffer(tensorDescription.TotalTensorSizeInBytes),
            ResourceStates.GenericRead);

        using ID3D12Resource inputBUploadBuffer = _device.CreateCommittedResource(
            HeapProperties.UploadHeapProperties,
            HeapFlags.None,
            ResourceDescription.Buffer(tensorDescription.TotalTensorSizeInBytes),
            ResourceStates.GenericRead);

        // Copy the initial operands and transition them into DirectML UAV state.
        inputAUploadBuffer.SetData(inputAData, 0);
        inputBUploadBuffer.SetData(inputBData, 0);

        // Reset is allowed here because the list was closed at creation and nothing recorded from
        // this allocator is pending yet.
        _allocator.Reset();
        _commandList.Reset(_allocator);
        _commandList.CopyResource(_inputA, inputAUploadBuffer);
        _commandList.CopyResource(_inputB, inputBUploadBuffer);
        // uint.MaxValue selects all subresources; DirectML binds the operands as UAVs, so they
        // must leave CopyDest before the operator runs.
        _commandList.ResourceBarrierTransition(
            _inputA,
            ResourceStates.CopyDest,
            ResourceStates.UnorderedAccess,
            uint.MaxValue,
            ResourceBarrierFlags.None);

        _commandList.ResourceBarrierTransition(
            _inputB,
            ResourceStates.CopyDest,
            ResourceStates.UnorderedAccess,
            uint.MaxValue,
            ResourceBarrierFlags.None);

        _commandList.Close();
        _queue.ExecuteCommandList(_commandList);
        // Blocks until the copies finish, which must happen before the constructor returns because
        // the using-scoped upload buffers are released then.
        WaitForFenceSignal();

        // Each binding covers its whole buffer from offset 0.
        _inputABinding = new BufferBinding { Buffer = _inputA, Offset = 0, SizeInBytes = tensorDescription.TotalTensorSizeInBytes };
        _inputBBinding = new BufferBinding { Buffer = _inputB, Offset = 0, SizeInBytes = tensorDescription.TotalTensorSizeInBytes };
        _outputBinding = new BufferBinding { Buffer = _output, Offset = 0, SizeInBytes = tensorDescription.TotalTensorSizeInBytes };

        // DirectML requires initialization to complete before the compiled operator executes;
        // RunInitializer blocks until it has.
        RunInitializer();
    }

    public void Dispatch()
    {
        // Record a batch of compiled GEMM dispatches after the previous batch has completed.
        Wait();

        // Resetting the allocator is only valid once its previous commands have finished, which
        // the Wait above ensures; a timeout there throws before anything is reset.
        _allocator.Reset();
        _commandList.Reset(_allocator);

        _bindingTableDescription.Dispatchable = _compiledOperator;
        // Rewrites the shared heap's descriptors for the operator, replacing those the initializer
        // used.
        _bindingTable.Reset(_bindingTableDescription);
        BindExecutionResources(_bindingTable);

        // Bind the DirectML descriptor heap before recording the dispatches.
        _commandList.SetDescriptorHeaps(1, new[] { _descriptorHeap });

        // Four back-to-back dispatches per submission use the same bindings, so each recomputes
        // the same output.
        for (int i = 0; i < 4; i++)
        {
            _commandRecorder.RecordDispatch(_commandList, _compiledOperator, _bindingTable);
        }

        _commandList.Close();
        _queue.ExecuteCommandList(_commandList);
        // Dispatch returns without waiting; the next Dispatch, Wait or Dispose blocks on this
        // fence value.
        _queue.Signal(_fence, ++_fenceValue);
    }

    /// <summary>
    /// Returns true at once when the fence already reached the latest signaled value, including
    /// before anything was signaled; otherwise blocks up to 15 seconds, then throws or returns
    /// false.
    /// </summary>
    public bool Wait(bool throwOnTimeout = true)
    {
        if (_fence.CompletedValue < _fenceValue)
        {
            _fence.SetEventOnCompletion(_fenceValue, _fenceEvent);

            if (!_fenceEvent.WaitOne(15_000))
            {
                if (throwOnTimeout)
                {
                    throw new TimeoutException("DirectML compute queue did not complete before the fence timeout.");
                }

                return false;
            }
        }

        return true;
    }

    private void RunInitializer()
    {
        _allocator.Reset();
        _commandList.Reset(_allocator);

        // The initializer has its own binding layout, so the table is reset onto it before
        // anything is bound.
        _bindingTableDescription.Dispatchable = _initializer;
        _bindingTable.Reset(_bindingTableDescription);
        BindInitializerResources(_bindingTable);

        _commandList.SetDescriptorHeaps(1, new[] { _descriptorHeap });
        _commandRecorder.RecordDispatch(_commandList, _initializer, _bindingTable);

        _commandList.Close();
        _queue.ExecuteCommandList(_commandList);
        _queue.Signal(_fence, ++_fenceValue);
        Wait();
    }

    /// <summary>
    /// No inputs are bound for the initializer; its output is the persistent buffer that later
    /// executions read.
    /// </summary>
    private void BindInitializerResources(IDMLBindingTable bindingTable)
    {
        if (_temporaryBinding.HasValue)
        {
            bindingTable.BindTemporaryResource((BindingDescription)_temporaryBinding.Value);
        }

        if (_persistentBinding.HasValue)
        {
            bindingTable.BindOutputs(new BindingDescription[] { (BindingDescription)_persistentBinding.Value });
        }
    }

    /// <summary>
    /// Binding order follows the tensor order in the GEMM description: input A, then input B, then
    /// the single output.
    /// </summary>
    private void BindExecutionResources(IDMLBindingTable bindingTable)
    {
        if (_temporaryBinding.HasValue)
        {
            bindingTable.BindTemporaryResource((BindingDescription)_temporaryBinding.Value);
        }

        if (_persistentBinding.HasValue)
        {
            bindingTable.BindPersistentResource((BindingDescription)_persistentBinding.Value);
        }

        bindingTable.BindInputs(new BindingDescription[] { (BindingDescription)_inputABinding, (BindingDescription)_inputBBinding });
        bindingTable.BindOutputs(new BindingDescription[] { (BindingDescription)_outputBinding });
    }

    private void WaitForFenceSignal()
    {
        // Signal this compute queue and block until all queued DML and copy work completes.
        _queue.Signal(_fence, ++_fenceValue);
        Wait();
    }

    public void Dispose()
    {
        // Waits for outstanding GPU work before releasing buffers it may still use; with
        // throwOnTimeout false, a timed-out wait does not stop disposal.
        Wait(throwOnTimeout: false);

        // Buffers go first, then DirectML objects, then the command objects, fence and event that
        // waiting depends on.
        _output.Dispose();
        _inputB.Dispose();
        _inputA.Dispose();
        _persistentResource?.Dispose();
        _temporaryResource?.Dispose();
        _bindingTable.Dispose();
        _descriptorHeap.Dispose();
        _initializer.Dispose();
        _compiledOperator.Dispose();
        _commandRecorder.Dispose();
        _dmlDevice.Dispose();
        _commandList.Dispose();
        _allocator.Dispose();
        _queue.Dispose();
        _fence.Dispose();
        _fenceEvent.Dispose();
    }
}
