namespace JalnoLio.Common.Install;

/// <summary>
/// The product's files are being removed.
/// </summary>
public record UninstallingState : InstallState;
