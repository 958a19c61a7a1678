using System.Runtime.CompilerServices;

// 035's ZGW item-event queue (Dorneno.Zgw.Events.ItemEvent) reads and deletes its rows with the core's
// parameterised SQL (DataConn.SqlParamQuery / SqlParamExec)
[assembly: InternalsVisibleTo("Dorneno.Zgw")]
