/*
 * Starts the agent by running an AgentService with the command-line arguments.
 */
namespace Continua.Agent.Service
{
    internal static class Program
    {
        public static void Main(string[] args)
        {
            var service = new AgentService();
            service.Run(args);
        }
    }
}
