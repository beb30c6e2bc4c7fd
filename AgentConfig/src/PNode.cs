/*
 * Pairs a fixed display name with an optional portal configuration, adding the user name once
 * configured.
 */
namespace AgentConfig
{
  internal class PNode
  {
    private readonly string name;
    public AgentCore.PortalConfig Config;

    public PNode(string name) => this.name = name;

    public override string ToString() => Config == null ? name : name + " (" + Config.Username + ")";
  }
}
