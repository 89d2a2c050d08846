using System;
using System.ServiceProcess;
using DraraRel.WindowsAgent.Configurations;
using log4net.Config;
using Unity;

namespace DraraRel.WindowsAgent
{
    public static class Program
    {
        /// <summary>
        /// Run by the service host the agent starts as a service; run from a terminal it serves
        /// DNS in console mode until Enter is pressed.
        /// </summary>
        public static void Main(string[] args)
        {
            XmlConfigurator.Configure();

            var agent = (WindowsAgent)UnityConfig.RegisterComponents().Resolve<IWindowsAgent>();

            // Mono reports UserInteractive false even in a terminal; there a terminal's standard
            // input, which a service never has, tells the two apart.
            if (Environment.UserInteractive || !Console.IsInputRedirected)
            {
                agent.RunAsConsole(args);
            }
            else
            {
                ServiceBase.Run(agent);
            }
        }
    }
}
