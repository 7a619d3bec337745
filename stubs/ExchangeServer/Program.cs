// Stand-in host: starts ExchangeSensorPS against a local runspace that plays the Exchange server
// (ExchangeServer.ps1) instead of a remote WSMan session. It is not part of the sensor.
using System;
using System.IO;
using System.Management.Automation.Runspaces;

namespace ExchangeServer
{
    public class Program
    {
        public static int Main(string[] args)
        {
            var sessionState = InitialSessionState.CreateDefault2();
            sessionState.StartupScripts.Add(Path.Combine(AppContext.BaseDirectory, "ExchangeServer.ps1"));
            ExchangeSensorPS.ExchangeSensorProgram.Runspace = RunspaceFactory.CreateRunspace(sessionState);

            return ExchangeSensorPS.ExchangeSensorProgram.Main(args);
        }
    }
}
