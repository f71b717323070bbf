namespace Garranix.Classes
{
    /// <summary>
    /// Values 1 to 7 equal the SCM current-state codes, so a cast from the queried state is direct.
    /// The values below 1 are used only by this code.
    /// </summary>
    public enum ServiceStatus
    {
        Unknown = -1, // The state cannot be (has not been) retrieved.
        NotFound = 0, // The service is not known on the host server.
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
