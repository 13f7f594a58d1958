// Stand-ins for the loggers of NSpring.Logging.Loggers in the NSpring.Logging library, which no
// package registry serves. WindowsEventLogger stands in for the Windows event log, which this
// machine lacks: it writes each event on standard error.
using System;
using System.Data;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Xml;

namespace NSpring.Logging.Loggers
{
	/// <summary>
	/// Writes one line per event, with the source name, on standard error.
	/// </summary>
	public class WindowsEventLogger : Logger
	{
		private readonly string Source;

		public WindowsEventLogger(string source)
		{
			Source = source;
		}

		protected override void Write(DateTime timestamp, Level level, string message)
		{
			Console.Error.WriteLine(Source + ": " + EventFormatter.Format(timestamp, level, message));
		}
	}

	/// <summary>
	/// Appends one formatted line per event to a text file.
	/// </summary>
	public class FileLogger : Logger
	{
		private readonly string FilePath;

		public FileLogger(string path)
		{
			FilePath = path;
		}

		protected override void Write(DateTime timestamp, Level level, string message)
		{
			File.AppendAllText(FilePath, EventFormatter.Format(timestamp, level, message) + Environment.NewLine);
		}
	}

	/// <summary>
	/// Writes each event as an XML element to a stream and flushes it. The stream stays open when
	/// the logger closes, so the logger can be opened again.
	/// </summary>
	public class StreamLogger : Logger
	{
		private readonly Stream Target;

		public StreamLogger(Stream stream)
		{
			Target = stream;
		}

		protected override void Write(DateTime timestamp, Level level, string message)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.ConformanceLevel = ConformanceLevel.Fragment;
			settings.Encoding = new UTF8Encoding(false);
			settings.CloseOutput = false;
			using (XmlWriter writer = XmlWriter.Create(Target, settings))
			{
				writer.WriteStartElement("event");
				writer.WriteAttributeString("timestamp", timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"));
				writer.WriteAttributeString("level", level.ToString());
				writer.WriteString(message);
				writer.WriteEndElement();
				writer.WriteWhitespace(Environment.NewLine);
			}
			Target.Flush();
		}
	}

	/// <summary>
	/// Sends each event as a mail through an SMTP server.
	/// </summary>
	public class EmailLogger : Logger
	{
		private readonly string To;
		private readonly string From;
		private readonly string SmtpServer;

		public EmailLogger(string to, string from, string smtpServer)
		{
			To = to;
			From = from;
			SmtpServer = smtpServer;
		}

		protected override void Write(DateTime timestamp, Level level, string message)
		{
			using (SmtpClient client = new SmtpClient(SmtpServer))
			{
				client.Send(From, To, level.ToString() + " event", EventFormatter.Format(timestamp, level, message));
			}
		}
	}

	/// <summary>
	/// Runs an insert for each event on a database connection, with the time stamp, level name and
	/// message passed as parameters in place of the pattern's '{ts}', '{ln}' and '{msg}'.
	/// </summary>
	public class DatabaseLogger : Logger
	{
		private readonly IDbConnection Connection;
		private readonly string InsertPattern;

		public DatabaseLogger(IDbConnection connection, string insertPattern)
		{
			Connection = connection;
			InsertPattern = insertPattern;
		}

		protected override void OpenTarget()
		{
			Connection.Open();
		}

		protected override void CloseTarget()
		{
			Connection.Close();
		}

		protected override void Write(DateTime timestamp, Level level, string message)
		{
			using (IDbCommand command = Connection.CreateCommand())
			{
				command.CommandText = InsertPattern.Replace("'{ts}'", "@ts").Replace("'{ln}'", "@ln").Replace("'{msg}'", "@msg");
				AddParameter(command, "@ts", timestamp);
				AddParameter(command, "@ln", level.ToString());
				AddParameter(command, "@msg", message);
				command.ExecuteNonQuery();
			}
		}

		private static void AddParameter(IDbCommand command, string name, object value)
		{
			IDbDataParameter parameter = command.CreateParameter();
			parameter.ParameterName = name;
			parameter.Value = value;
			command.Parameters.Add(parameter);
		}
	}
}
