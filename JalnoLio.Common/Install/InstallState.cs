namespace JalnoLio.Common.Install;

/// <summary>
/// Where a product stands in the install and update flow.
/// </summary>
public abstract record InstallState;
