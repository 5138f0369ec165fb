namespace TaltaLio.Agent.Service;

public static class AgentVersionInfo
{
    /// <summary>
    /// A const is copied into other assemblies when they compile, so changing it needs those
    /// assemblies rebuilt too.
    /// </summary>
    public const string Current = "0.1.71";
}
