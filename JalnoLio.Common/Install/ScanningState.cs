namespace JalnoLio.Common.Install;

/// <summary>
/// The product's versions are being checked.
/// </summary>
public record ScanningState : InstallState;
