// Namespaces that 011 (Dorneno.DornenoDoc.Service) and 031 (Dorneno.DornenoApp.Exchange,
// Dorneno.DornenoApp.Exchange.Generic) import although they use no type of them: a using directive
// needs the namespace to exist, so each holds one empty internal marker.
namespace Dorneno.DornenoDoc.Service
{
	internal static class NamespaceMarker
	{
	}
}

namespace Dorneno.DornenoApp.Exchange
{
	internal static class NamespaceMarker
	{
	}
}

namespace Dorneno.DornenoApp.Exchange.Generic
{
	internal static class NamespaceMarker
	{
	}
}
