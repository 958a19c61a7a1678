/*
 * Holds the fixed service name, description and work interval that both the installer and the
 * running service read.
 */
namespace Dorneno.ImageProcessingService
{
using System.ServiceProcess;

internal abstract class DornenoServiceProperties
{
	internal static string ServiceName { get { return "Image Processing Service"; } }
	internal static string LongServiceName { get { return "Perform image processing operations"; } }
	internal static int WorkInterval { get { return 1800; } }
}
}
