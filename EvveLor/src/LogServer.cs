/*
 * Runs a background logger: Log prints console messages at once on the caller's thread and queues
 * every message for a writer thread, which appends it to this process's log file and/or the tenant
 * database according to its sink flags. A second thread wakes every twelve hours to prune old log
 * files. Both threads start the first time the class is used. Stop cancels a shared token, which
 * ends both loops, and then waits for them.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace EvveLor
{
	public static class LogServer
	{
		/// <summary>
		/// Used to name log files, to parse those names back when pruning, and to stamp messages;
		/// because it runs from year down to second, sorting names as text also sorts them by time.
		/// </summary>
		private static readonly string DateFormat = "[yyyy-MM-dd HH-mm-ss]";
		private static readonly int MaxLogs = 5;
		/// <summary>
		/// FIFO queue shared by every caller of Log and the single writer thread, so entries reach
		/// the file and database in the order they were added.
		/// </summary>
		private static BlockingCollection<Message> Messages = new BlockingCollection<Message>(new ConcurrentQueue<Message>());
		private static readonly string LogsDir = AppDomain.CurrentDomain.BaseDirectory + "/logs/";
		/// <summary>
		/// The pruner relies on this prefix's length to find where the timestamp starts inside a
		/// file name.
		/// </summary>
		private static readonly string LogFileNamePrefix = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName);

		private static Thread WriterThread { get; }
		private static Thread ClearerThread { get; }
		private static CancellationTokenSource CancellationSource { get; }

		/// <summary>
		/// New threads are foreground by default, so the process cannot exit until Stop ends both
		/// loops.
		/// </summary>
		static LogServer()
		{
			WriterThread = new Thread(LogThread);
			ClearerThread = new Thread(ClearLogsThread);
			CancellationSource = new CancellationTokenSource();

			WriterThread.Start();
			ClearerThread.Start();
		}

		private static void LogThread()
		{
			// The name is fixed once, when the thread starts; the process id keeps two processes
			// started in the same second from sharing a file.
			var logFile = string.Format("{0}-{1}-{2}.log", LogFileNamePrefix, DateTime.Now.ToString(DateFormat), Process.GetCurrentProcess().Id);
			var logFilePath = LogsDir + logFile;

			while (true)
			{
				try
				{
					// Blocks until a message arrives; cancelling the token makes Take throw
					// OperationCanceledException, which ends the thread below.
					var message = Messages.Take(CancellationSource.Token);

					if (message.Sinks.HasFlag(LogSink.File))
					{
						try
						{
							// The file is reopened and closed for each message, so no handle stays
							// open between entries.
							using (var file = File.AppendText(logFilePath))
							{
								file.WriteLine(message.ToString());
								file.Flush();
							}
						}
						catch {} // Ignore failure to write to file
					}

					if (message.Sinks.HasFlag(LogSink.Database))
					{
						try
						{
							// The target database is picked per message from its Vdom, so one
							// writer serves every tenant.
							using (var database = new Database(Database.GetWelnevikDatabaseName(message.Vdom)))
							{
								database.Connect();
								database.Log(LogSource.AdDaemon, message.Level, message.Text);
							}
						}
						catch { } // Ignore failure to write to DB
					}
				}
				catch (OperationCanceledException)
				{
					// exit out of the thread since we shutting down
					return;
				}
			}
		}

		private static void ClearLogsThread()
		{
			while (true)
			{
				var logFileSearchPattern = Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName) + "*.log";

				try
				{
					var files = Directory.GetFiles(LogsDir, logFileSearchPattern);
					if (files.Length > MaxLogs)
					{
						// Descending order puts the newest files first, so the first MaxLogs
						// entries are the ones kept.
						Array.Sort(files, (f1, f2) => f2.CompareTo(f1));

						for (var i = MaxLogs; i < files.Length; i++)
						{
							try
							{
								var fileName = Path.GetFileName(files[i]);
								// Names look like prefix, a dash, then the bracketed timestamp, so
								// the timestamp begins at prefix length plus one.
								var timeString = fileName.Substring(LogFileNamePrefix.Length + 1, DateFormat.Length);
								var fileTime = DateTime.ParseExact(timeString, DateFormat, CultureInfo.InvariantCulture);

								// Files beyond the newest five are deleted only when they are more
								// than an hour old.
								if (DateTime.Now - fileTime > TimeSpan.FromHours(1))
								{
									try
									{
										Console.Out.WriteLine("[ DELETING ] " + files[i]);
										File.Delete(files[i]);
									}
									catch (Exception ex)
									{
										Console.Out.WriteLine(ex);
									}
								}
							}
							catch (FormatException) { } // Skip unparseable names
						}
					}
				}
				catch (Exception ex)
				{
					// Log exceptions but keep going
					Console.Out.WriteLine(ex);
				}

				// Wait twelve hours before checking again
				var shouldCancel = CancellationSource.Token.WaitHandle.WaitOne(TimeSpan.FromHours(12));
				if (shouldCancel)
				{
					// exit out of the thread since we shutting down
					return;
				}
			}
		}

		/// <summary>
		/// Only the console write happens here, synchronously; file and database output happen
		/// later on the writer thread.
		/// </summary>
		public static void Log(string vdom, long? ldapId, string message, LogLevel level, LogSink sinks)
		{
			var messageObj = new Message(vdom, ldapId, message, DateTime.Now, level, sinks);

			if (sinks.HasFlag(LogSink.Console))
			{
				Console.Out.WriteLine(messageObj.ToString());
			}

			Messages.Add(messageObj);
		}

		public static void Stop()
		{
			CancellationSource.Cancel();
			WriterThread.Join();
			ClearerThread.Join();
		}

		public struct Message
		{
			public readonly string Vdom;
			public readonly long? LdapId;
			public readonly string Text;
			public readonly DateTime Time;
			public readonly LogLevel Level;
			public readonly LogSink Sinks;
			private readonly string Formatted;

			public Message(string vdom, long? ldapId, string text, DateTime time, LogLevel level, LogSink sinks)
			{
				this.Vdom = vdom;
				this.Text = text;
				this.Time = time;
				this.Level = level;
				this.Sinks = sinks;
				this.LdapId = ldapId;

				// Example: an error for vdom "acme" with LDAP id 42 becomes "[acme]" + bracketed
				// time + "[    ERROR]: LDAP 42: " + text; a null vdom gives "[[ WELNEVIK ]]".
				var formattedLevel = Level.ToString("G").ToUpper().PadLeft(9);
				var formattedTime = Time.ToString(DateFormat, CultureInfo.InvariantCulture);
				var formattedLdap = LdapId.HasValue ? "LDAP " + LdapId + ": " : "";
				Formatted = "[" + (Vdom ?? "[ WELNEVIK ]") + "]" + formattedTime + "[" + formattedLevel + "]: " + formattedLdap + Text;
			}

			public override string ToString()
			{
				return Formatted;
			}
		}
	}
}
