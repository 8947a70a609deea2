/*
 * Five named agent states; nothing here sets or orders the transitions between them.
 */
namespace Fast.Core.Agent;

public enum AgentStatus
{
    NotPaired,
    Connecting,
    Online,
    Offline,
    Unpaired,
}
