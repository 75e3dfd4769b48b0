/*
 * Declares a mutable result holder whose text fields start as empty strings, never null, until
 * assigned.
 */
namespace ClientService
{
    internal sealed class WindowsRmmExecutionResult
    {
        public bool Success;
        /// <summary>
        /// Defaults to null, so an unset exit code differs from a real zero.
        /// </summary>
        public int? ExitCode;
        public string Message = string.Empty;
        public string Stdout = string.Empty;
        public string Stderr = string.Empty;
    }
}
