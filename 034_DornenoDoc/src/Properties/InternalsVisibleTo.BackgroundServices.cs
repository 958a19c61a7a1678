using System.Runtime.CompilerServices;

// 012's process framework writes its status rows and settings with the core's parameterised SQL
// (DataConn.SqlParamQuery / SqlParamExec)
[assembly: InternalsVisibleTo("Dorneno.BackgroundServices")]
