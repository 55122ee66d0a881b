/*
 * Holds the process-wide IHostRuntime, which stays null until something assigns it.
 */
namespace ObbeLix.Client.Helpers
{
    public static class HostRuntime
    {
        public static IHostRuntime Current { get; set; } = null!;
    }
}
