namespace Fast.Core.Update;

// The step only the shell can take: the staged payload becomes the running
// application and the process relaunches from it.
public interface IUpdateHost
{
    // How long nobody has touched the POS for.
    System.TimeSpan IdleFor { get; }

    // Puts the staged release in and relaunches.
    System.Threading.Tasks.Task Apply(string stagedPath, string version);
}
