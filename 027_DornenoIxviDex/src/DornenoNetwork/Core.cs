using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Dorneno.DornenoNetwork
{
	/// <summary>
	/// Settings of the product's mail layer (IMAP, SMTP and MIME handed on to MailKit/MimeKit).
	/// </summary>
	public static class Core
	{
		/// <summary>
		/// Trace the protocol talk with the mail servers (the service sets it from Config.IsProfiling).
		/// </summary>
		public static bool DebugSocket { get; set; }

		/// <summary>
		/// The protocol logger of a new connection: to Trace when DebugSocket is set.
		/// </summary>
		internal static MailKit.IProtocolLogger NewProtocolLogger()
		{
			if (DebugSocket)
				return new MailKit.ProtocolLogger(new TraceStream());
			return new MailKit.NullProtocolLogger();
		}

		/// <summary>
		/// A write-only stream whose lines go to Trace.
		/// </summary>
		private class TraceStream : Stream
		{
			public override bool CanRead { get { return false; } }
			public override bool CanSeek { get { return false; } }
			public override bool CanWrite { get { return true; } }
			public override long Length { get { return 0; } }
			public override long Position { get { return 0; } set { } }
			public override void Flush() { }
			public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }

			public override void Write(byte[] buffer, int offset, int count)
			{
				Trace.Write(Encoding.UTF8.GetString(buffer, offset, count), "MAIL");
			}
		}
	}
}
