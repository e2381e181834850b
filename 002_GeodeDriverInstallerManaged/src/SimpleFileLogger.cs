/*
 * Writes log messages at every level to one file opened for appending, putting a level label
 * before each line. Writes go through a buffered writer, so text reaches the file only after Flush
 * or Dispose.
 */
using System;
using System.IO;

namespace GeodeDriverInstallerManaged
{
	public class SimpleFileLogger : ILogger, IDisposable {

		private FileStream _file;
		private StreamWriter _writer;

		public SimpleFileLogger(string path) {
			// Append creates the file if it is missing and starts writing after any existing
			// content, so earlier runs' logs are kept.
			_file = new FileStream(path, FileMode.Append);
			// The writer buffers text and does not flush on each write.
			_writer = new StreamWriter(_file);
		}

		/// <summary>
		/// Every level check returns true, so callers' level guards never skip a message.
		/// </summary>
		public bool IsDebugEnabled => true;
		public bool IsErrorEnabled => true;
		public bool IsFatalEnabled => true;
		public bool IsInfoEnabled => true;
		public bool IsWarnEnabled => true;

		public void Debug(object message) {
			_writer.WriteLine("Debug: " + message);
		}

		/// <summary>
		/// The message and the exception go on two separate lines with the same prefix; the
		/// exception's text includes its stack trace.
		/// </summary>
		public void Debug(object message, Exception exception) {
			_writer.WriteLine("Debug: " + message);
			_writer.WriteLine("Debug: " + exception);
		}

		public void DebugFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) {
			// The prefix is joined to the format string before formatting, so "Copied {0} files"
			// with 3 gives "Debug: Copied 3 files".
			_writer.WriteLine(string.Format(formatProvider, "Debug: " + messageFormat, messageParameters));
		}

		public void DebugFormatted(string messageFormat, params object[] messageParameters) {
			// This uses the writer's own formatting overload, which formats with the writer's
			// format provider, not one from the caller.
			_writer.WriteLine("Debug: " + messageFormat, messageParameters);
		}

		public void Error(object message) {
			_writer.WriteLine("ERROR: " + message);
		}

		public void Error(object message, Exception exception) {
			_writer.WriteLine("ERROR: " + message);
			_writer.WriteLine("ERROR: " + exception);
		}

		public void ErrorFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) {
			_writer.WriteLine(string.Format(formatProvider, "ERROR: " + messageFormat, messageParameters));
		}

		public void ErrorFormatted(string messageFormat, params object[] messageParameters) {
			_writer.WriteLine("ERROR: " + messageFormat, messageParameters);
		}

		public void Fatal(object message) {
			_writer.WriteLine("Fatal: " + message);
		}

		public void Fatal(object message, Exception exception) {
			_writer.WriteLine("Fatal: " + message);
			_writer.WriteLine("Fatal: " + exception);
		}

		public void FatalFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) {
			_writer.WriteLine(string.Format(formatProvider, "Fatal: " + messageFormat, messageParameters));
		}

		public void FatalFormatted(string messageFormat, params object[] messageParameters) {
			_writer.WriteLine("Fatal: " + messageFormat, messageParameters);
		}

		public void Info(object message) {
			_writer.WriteLine("Info: " + message);
		}

		public void Info(object message, Exception exception) {
			_writer.WriteLine("Info: " + message);
			_writer.WriteLine("Info: " + exception);
		}

		public void InfoFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) {
			_writer.WriteLine(string.Format(formatProvider, "Info: " + messageFormat, messageParameters));
		}

		public void InfoFormatted(string messageFormat, params object[] messageParameters) {
			_writer.WriteLine("Info: " + messageFormat, messageParameters);
		}

		public void Warn(object message) {
			_writer.WriteLine("Warn: " + message);
		}

		public void Warn(object message, Exception exception) {
			_writer.WriteLine("Warn: " + message);
			_writer.WriteLine("Warn: " +exception);
		}

		public void WarnFormatted(IFormatProvider formatProvider, string messageFormat, params object[] messageParameters) {
			_writer.WriteLine(string.Format(formatProvider, "Warn: " + messageFormat, messageParameters));
		}

		public void WarnFormatted(string messageFormat, params object[] messageParameters) {
			_writer.WriteLine("Warn: " + messageFormat, messageParameters);
		}

		/// <summary>
		/// Disposing the writer first flushes its buffered text into the stream before the file is
		/// closed.
		/// </summary>
		public void Dispose() {
			_writer?.Dispose();
			_file?.Dispose();
		}

		/// <summary>
		/// Pushes buffered lines to the file without closing it, so later writes still work.
		/// </summary>
		public void Flush() {
			_writer.Flush();
		}
	}
}
