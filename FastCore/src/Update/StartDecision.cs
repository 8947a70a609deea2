namespace Fast.Core.Update;

/// <summary>
/// The shell's choice at launch once an update has been staged.
/// </summary>
public enum StartDecision
{
    // Carry on: nothing pending, no record, or the pending one already settled.
    Run,

    // This is the new version and it has not proven itself. The shell goes
    // back to where it came from.
    RollBack,
}
