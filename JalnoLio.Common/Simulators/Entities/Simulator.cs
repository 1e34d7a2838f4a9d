namespace JalnoLio.Common.Simulators.Entities;

/// <summary>
/// A flight simulator that products install into.
/// </summary>
public class Simulator
{
}
