namespace CalroTra.Imaging;

/// <summary>
/// The still editor's slider values. Each starts at the value that leaves the image unchanged,
/// the DefaultVal of the editor's _paramDefs.
/// </summary>
public class AdjustmentParams
{
    public double Exposure { get; set; } = 0.0;
    public double Brightness { get; set; } = 0.0;
    public double Contrast { get; set; } = 1.0;
    public double Highlight { get; set; } = 1.0;
    public double Shadow { get; set; } = 0.0;
    public double Saturation { get; set; } = 1.0;
    public double Temperature { get; set; } = 6500.0;
    public double Sharpness { get; set; } = 0.0;

    /// <summary>All members are doubles, so a shallow copy is independent.</summary>
    public AdjustmentParams Clone() => (AdjustmentParams)MemberwiseClone();
}
