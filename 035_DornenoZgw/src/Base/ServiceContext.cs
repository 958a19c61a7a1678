using Dorneno.DornenoApp;
using Microsoft.Web.Http;

namespace Dorneno.Zgw.Base
{
    /// <summary>
    /// What a ZGW service works in: the App and the API version of the call.
    /// </summary>
    public class ServiceContext
    {
        public App App { get; set; }
        public ApiVersion ApiVersion { get; set; }
    }
}
