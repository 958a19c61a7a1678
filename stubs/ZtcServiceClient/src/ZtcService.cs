// The WCF client of the ZTC catalogue service, as svcutil / "Add Service Reference" writes it (see ABOUT.md).
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace Dorneno.Ztc.ComputerActions.ZtcService
{
    [DataContract(Name = "ZtcPublicationFormat", Namespace = "http://schemas.datacontract.org/2004/07/Ztc.Service")]
    public enum ZtcPublicationFormat : int
    {
        [EnumMember]
        GaltaNia = 0,
    }

    [ServiceContract(ConfigurationName = "ZtcService.IZtcService")]
    public interface IZtcService
    {
        [OperationContract(Action = "http://tempuri.org/IZtcService/GetLastStatusInfo", ReplyAction = "http://tempuri.org/IZtcService/GetLastStatusInfoResponse")]
        string GetLastStatusInfo(Guid customerId, Guid caseTypeVersionId, ZtcPublicationFormat format);

        [OperationContract(Action = "http://tempuri.org/IZtcService/GetResultInfo", ReplyAction = "http://tempuri.org/IZtcService/GetResultInfoResponse")]
        string GetResultInfo(Guid customerId, Guid resultId, ZtcPublicationFormat format);
    }

    public interface IZtcServiceChannel : IZtcService, IClientChannel
    {
    }

    public partial class ZtcServiceClient : ClientBase<IZtcService>, IZtcService
    {
        /// <summary>
        /// svcutil also writes a parameterless constructor and three more; only these two are here.
        /// </summary>
        public ZtcServiceClient(string endpointConfigurationName, string remoteAddress)
            : base(endpointConfigurationName, remoteAddress)
        {
        }

        public ZtcServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public string GetLastStatusInfo(Guid customerId, Guid caseTypeVersionId, ZtcPublicationFormat format)
        {
            // The generated method calls base.Channel directly; here each call runs with the
            // thread's synchronization context cleared, then restored.
            return WithoutSynchronizationContext(() => base.Channel.GetLastStatusInfo(customerId, caseTypeVersionId, format));
        }

        public string GetResultInfo(Guid customerId, Guid resultId, ZtcPublicationFormat format)
        {
            return WithoutSynchronizationContext(() => base.Channel.GetResultInfo(customerId, resultId, format));
        }

        // Mono's WCF, called on a thread with a WinForms synchronization context (031's screens), at times
        // waits out its one-minute timeout (TimeoutException); without the context it answers at once
        private static string WithoutSynchronizationContext(Func<string> call)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                return call();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }
    }
}
