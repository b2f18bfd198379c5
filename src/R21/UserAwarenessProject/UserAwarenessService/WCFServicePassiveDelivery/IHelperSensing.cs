/*
 * Defines the duplex named-pipe contract. The helper calls ConnectToService and waits for its
 * reply, then sends errors and events one-way. The service calls back StartProvider and
 * StopProvider, and both wait for the helper to finish.
 */
namespace ContextService.WcfService
{
    using System.ServiceModel;

    [ServiceContract(Namespace = "net.pipe://localhost/v1/sensing/helper", CallbackContract=typeof(IHelperSensingCallback))]
    internal interface IHelperSensing
    {
        [OperationContract(IsOneWay = false)]
        void ConnectToService();

        /// <summary>
        /// A one-way call returns at once, so the sender never sees a failure in the service.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnError(object state);

        [OperationContract(IsOneWay = true)]
        void OnEvent(object item);
    }

    internal interface IHelperSensingCallback
    {
        [OperationContract(IsOneWay = false)]
        void StartProvider(string ContextTypeUrn, object providerOptions);

        [OperationContract(IsOneWay = false)]
        void StopProvider(string ContextTypeUrn);
    }
}
