/*
 * Writes info lines through one log4net logger, once SetLog4NetConfiguration has loaded an XML
 * configuration file from the application's base directory; both names come from StringTable.
 */
using System;
using System.IO;
using Strings;
using log4net;

namespace scratch_link
{
	public class Logger
	{
		public static void Add(string info)
		{
			if (logger.IsInfoEnabled)
			{
				logger.Info(info);
			}
		}

		public static void SetLog4NetConfiguration()
		{
			log4net.Config.XmlConfigurator.Configure(new FileInfo(_log4NetConfigurationPath));
		}

		private static readonly string _log4NetConfigurationPath = AppDomain.CurrentDomain.BaseDirectory + StringTable.FOOLzSYTZ7(15446);

		private static readonly ILog logger = LogManager.GetLogger(StringTable.FOOLzSYTZ7(15478));
	}
}
