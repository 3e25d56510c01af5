using System.ServiceProcess;

namespace MelroRex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Hands control to the service control manager, and returns only after the service
            // stops.
            ServiceBase.Run(new MelroRex());
        }
    }
}
