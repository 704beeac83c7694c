/*
 * Wraps LogServer with a fixed vdom, LDAP id and level threshold. Create reads the threshold from
 * the database, falling back to Info if that fails. Each level method forwards to Write, which
 * drops messages the threshold excludes. Debug and Info skip the database by default, while
 * Warning and Error go to every sink.
 */
using System;

namespace EvveLor
{
	public class Logger : ILogger
	{
		public string Vdom { get; }
		public LogLevel Level { get; }
		private long? LdapId { get; }

		private Logger(string vdom, long? ldapId, LogLevel level)
		{
			Vdom = vdom;
			Level = level;
			LdapId = ldapId;
		}

		/// <summary>
		/// Opens a connection only to read the level. Any failure, whether connecting or reading,
		/// leaves the level at Info.
		/// </summary>
		public static Logger Create(string vdom, long? ldapId = null)
		{
			var level = LogLevel.Info;
			using (var db = new Database(Database.GetWelnevikDatabaseName(vdom)))
			{
				try
				{
					db.Connect();
					level = db.GetLogLevel(LogSource.AdDaemon);
				}
				catch (Exception e)
				{
					// A null vdom means the shared WELNEVIK database rather than a tenant.
					var msg = "Failed to retrieve log level for " + (vdom ?? "WELNEVIK") + "; defaulting to information level. Exception details:\n" + Service.GetExceptionDetails(e);
					// The database sink is left out here because reaching the database has just
					// failed.
					LogServer.Log(vdom, ldapId, msg, LogLevel.Error, LogSink.File | LogSink.Console);
				}
			}
			return new Logger(vdom, ldapId, level);
		}

		public void Debug(string strLog, LogSink sinks = LogSink.File | LogSink.Console)
		{
			Write(strLog, LogLevel.Debug, sinks);
		}

		public void Info(string strLog, LogSink sinks = LogSink.File | LogSink.Console)
		{
			Write(strLog, LogLevel.Info, sinks);
		}

		public void Warning(string strLog, LogSink sinks = LogSink.All)
		{
			Write(strLog, LogLevel.Warning, sinks);
		}

		public void Error(string strLog, LogSink sinks = LogSink.All)
		{
			Write(strLog, LogLevel.Error, sinks);
		}

		private void Write(string message, LogLevel level, LogSink sinks)
		{
			// Write to log if below or equal to log level
			if (Level >= level)
			{
				// Whether a message passes depends on the declared order of LogLevel values
				// compared against the threshold read in Create.
				LogServer.Log(Vdom, LdapId, message, level, sinks);
			}
		}
	}
}
