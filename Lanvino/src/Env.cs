namespace Lanvino
{
    // The process environment's switches.
    internal static class Env
    {
        // A switch is on when its variable is exactly "1".
        internal static bool Flag(string name) => System.Environment.GetEnvironmentVariable(name) == "1";
    }
}
