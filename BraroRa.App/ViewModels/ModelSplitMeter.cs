using CommunityToolkit.Mvvm.ComponentModel;
using BraroRa.Core.Inference;
using BraroRa.Core.Text;

namespace BraroRa.App.ViewModels;

/// <summary>
/// How a model divides between the graphics card and system RAM at the chosen context and GPU
/// layers, for a 300-pixel bar and the lines under it. Refresh takes a new model's fit; Update
/// moves the knobs over the fit it already has.
/// </summary>
public sealed partial class ModelSplitMeter : ObservableObject
{
    private const double BarWidth = 300;
    private const int ContextLimit = 32768;
    private GpuFit? _fit;

    [ObservableProperty] private int _contextMaximum = ContextLimit;
    [ObservableProperty] private string? _contextCeilingNote;
    [ObservableProperty] private int _gpuLayerMaximum;
    [ObservableProperty] private string _headline = "";
    [ObservableProperty] private bool _hasSplit;
    [ObservableProperty] private double _gpuBarWidth;
    [ObservableProperty] private double _cpuBarWidth;
    [ObservableProperty] private string? _gpuLine;
    [ObservableProperty] private string? _ramLine;
    [ObservableProperty] private string? _overBudgetNote;

    public void Refresh(GpuFit? fit, int contextSize, bool autoGpu, int manualGpuLayers)
    {
        _fit = fit;
        GpuLayerMaximum = fit is { GpuDetected: true } ? fit.TotalLayers : 0;
        // The ceiling is the longest context whose cache still fits beside the weights in the RAM
        // and graphics memory free now, in steps of 256; it never drops below the size in use.
        int ceiling = ContextLimit;
        if (fit is { Shape: { } shape, Host: { } host } && shape.KvCacheBytes(1) is > 0 and var perToken)
        {
            long room = host.AvailableBytes + (MemoryEstimate.VramBudget(fit.Device) ?? 0) - fit.ModelBytes;
            ceiling = (int)Math.Clamp(room / perToken / 256 * 256, 256, ContextLimit);
        }
        ContextMaximum = Math.Max(ceiling, contextSize);
        ContextCeilingNote = ceiling < ContextLimit
            ? $"Up to {ceiling:n0} tokens: a longer context would not fit in the memory this computer has free."
            : null;
        Update(contextSize, autoGpu, manualGpuLayers);
    }

    public void Update(int contextSize, bool autoGpu, int manualGpuLayers)
    {
        if (_fit is not { Shape: { } shape } fit || fit.ModelBytes <= 0)
        {
            Headline = _fit == null ? "Choose a model to see where it runs." : "Where this model runs is not known for this file.";
            HasSplit = false;
            GpuBarWidth = CpuBarWidth = 0;
            GpuLine = RamLine = OverBudgetNote = null;
            return;
        }
        int layers = !fit.GpuDetected ? 0 : autoGpu ? fit.RecommendedGpuLayers : manualGpuLayers;
        var split = MemoryEstimate.Estimate(fit.ModelBytes, shape, contextSize, layers, fit.Device);
        HasSplit = !split.IsEmpty;
        GpuBarWidth = HasSplit ? Math.Round(BarWidth * split.GpuBytes / split.TotalBytes) : 0;
        CpuBarWidth = HasSplit ? BarWidth - GpuBarWidth : 0;
        Headline = (split.LayersOnGpu, split.LayersOnCpu) switch
        {
            (0, _) => "Runs on the CPU, from system RAM",
            (_, 0) => "Runs fully on the graphics card",
            _ => $"{split.LayersOnGpu} of {split.LayerCount} layers on the graphics card, the rest on the CPU",
        } + $" · {ByteSize.Describe(split.TotalBytes)} at {contextSize:n0} tokens";
        GpuLine = split.LayersOnGpu > 0
            ? $"{ByteSize.Describe(split.GpuBytes)} ({split.LayersOnGpu} of {split.LayerCount} layers on the graphics card)"
                + (split.VramBudgetBytes is { } budget ? $" of {ByteSize.Describe(budget)} it can spare" : "")
            : null;
        RamLine = split.LayersOnCpu > 0 ? split.DescribeRam() : null;
        OverBudgetNote = split.OverBudget
            ? $"{ByteSize.Describe(split.OverBudgetBytes)} more than the graphics card has free: loading may fail or slow down. Use fewer GPU layers or a shorter context."
            : null;
    }
}
