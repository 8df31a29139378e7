namespace ScanBridge;

/// <summary>Product-specific constants (productName, pipe, localDir, tab, typePrefix, ...).
/// Keep them identical to PipeServer.dll's Edition.cs or the two halves stop finding each other.</summary>
internal static class Edition
{
    public const string ProductName = "SIMS 3D";
    public const string Tab = "SIMS 3D";
    /// <summary>
    /// Same value as RevitBridgeClient.PipeName; change both together.
    /// </summary>
    public const string Pipe = "sims3d-revit-v1";
    /// <summary>
    /// Same folder name PickIfc uses under LocalApplicationData.
    /// </summary>
    public const string LocalDir = "Sims3DRevit";
    public const string TypePrefix = "SIMS3D";
    public const string Assembly = "Sims3DRevit";
}
