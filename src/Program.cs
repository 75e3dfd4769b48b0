/*
 * The process entry point: runs the service under the service control manager.
 */
namespace ClientService
{
    /// <summary>
    /// Entry point for the service control manager and mono-service.
    /// </summary>
    internal static class Program
    {
        static void Main()
        {
            System.ServiceProcess.ServiceBase.Run(new Service());
        }
    }
}
