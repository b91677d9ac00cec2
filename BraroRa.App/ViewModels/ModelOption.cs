using BraroRa.Core.Inference;

namespace BraroRa.App.ViewModels;

/// <summary>A chat model on offer, with how it fits this machine's GPU.</summary>
public sealed record ModelOption(ModelInfo Model, GpuFit Fit)
{
    public string FileName => Model.FileName;

    public string FitSummary => Fit.Summary;
}
