namespace Fast.Core.Update;

// The step only the shell can take: the staged payload becomes the running
// application and the process relaunches from it.
public interface IUpdateHost
{
    // How long nobody has touched the POS for.
    TimeSpan IdleFor { get; }

    // Puts the staged release in and relaunches.
    Task Apply(string stagedPath, string version);
}
