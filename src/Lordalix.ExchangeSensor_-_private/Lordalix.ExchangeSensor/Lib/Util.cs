/*
 * Builds a Logger from the configuration and adds an extension method that writes a PSObject and
 * its properties as a small tree at debug level.
 */
using Config = Lordalix.Config.Config;
using Logger = Lordalix.Logging.Logger;
using LogLevel = Lordalix.Logging.LogLevel;
using XmlProducer = Lordalix.Xml.XmlProducer;
using XmlProducerMode = Lordalix.Xml.XmlProducerMode;
using PowerShell = System.Management.Automation.PowerShell;

using Lordalix.Logging;
using System;
using System.Linq;
using System.Reflection;
using System.Management.Automation;

namespace ExchangeSensorPS
{
    public static class Utils
    {
        public static Logger CreateLogger(Config cfg)
        {
            // A missing key or a value that is not a string leaves debugFile null, and logging is
            // then switched off.
            var debugFile = cfg["debugfile"] as string;
            if (debugFile == null)
            {
                return new Logger(null, false);
            }

            // Replace swaps every ".txt" in the path, not only a trailing one, so sensor.txt
            // becomes sensor.log. A path without ".txt" is used unchanged.
            var logger = new Logger(debugFile.Replace(".txt", ".log"), true);
            logger.Info("#################### BEGIN ####################");
            logger.Info("Entry Assembly: " + Assembly.GetEntryAssembly().FullName);
            logger.Info($"Now: {DateTime.Now} - UTC-Now: {DateTime.UtcNow}");

            return logger;
        }

        public static void LogPSObject(this Logger logger, PSObject psObject)
        {
            logger.Debug($" * {psObject}");
            // Last() needs the object to have at least one property, and it throws on an empty
            // collection.
            var lastProperty = psObject.Properties.Last();
            foreach (var property in psObject.Properties)
            {
                // Every property except the final one gets a ├─ branch, and the final one closes
                // the tree with └─.
                if (!property.Equals(lastProperty))
                {
                    logger.Debug($"   ├─ {property.Name}: {property.Value}");
                }
                else
                {
                    logger.Debug($"   └─ {property.Name}: {property.Value}");
                }
            }

            // The empty line keeps consecutive dumped objects apart in the log.
            logger.Debug("");
        }
    }
}
