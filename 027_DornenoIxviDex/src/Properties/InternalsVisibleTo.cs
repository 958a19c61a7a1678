// the tests read outbox files through Sending.GetOutgoingMessage (internal)
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Backend.Tests")]
