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

            if (Environment.UserInteractive)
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
