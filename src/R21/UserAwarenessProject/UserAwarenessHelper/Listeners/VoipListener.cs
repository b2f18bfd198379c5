/*
 * Handles VOIP results from the sensing engine and forwards them to the service over the channel
 * held in HelperSensing. Each successful item is sent to OnEvent as JSON. A NO_HANDLER_FOUND error
 * is reported to OnError, and then the VOIP provider is stopped through the callback singleton.
 * Exceptions are logged and not rethrown, including those from a missing or broken channel.
 */
using ContextService;
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using Newtonsoft.Json;
using System;
using com.intel.context.providers.voip;

namespace UserAwarenessHelper.Listeners
{
    internal class VoipListener : IContextListener
    {
        private static Logger logger = new Logger();

        public void onError(ContextError error)
        {
            try
            {
                // Other error codes are only logged and are not sent to the service.
                if (error.Code == ErrorCode.NO_HANDLER_FOUND)
                {
                    string urn = ContextType.VOIP.Identifier;

                    logger.Info("VOIP provider could not be enabled");
                    logger.Debug(error.Message);
                    // The payload is the error text, a comma, then the VOIP identifier.
                    HelperSensing.ServiceConnectionHandle.OnError(error.Message + "," + urn);

                    logger.Info("Stopping Skype call/VOIP provider");
                    logger.Debug(urn);
                    // Uses the same lock as stop requests that come from the service.
                    HelperSensingCallback.GetInstance().StopProvider(urn);
                }
                else
                {
                    logger.Debug(error.Message);
                }
            }
            catch (Exception e)
            {
                logger.Error("Error communicating to server");
                logger.Debug("Exception" + e.ToString());
            }
        }

        public void onSuccess(Item item)
        {
            try
            {
                logger.Debug("Skype call onSuccess", item);
                // An item that is not a VOIPItem throws here and ends up in the catch, logged as a
                // server communication error.
                VOIPItem voip = (VOIPItem)item;

                logger.Debug("VOIPEvent: " + item.ToString());
                // This check only changes the log line; the item is forwarded either way.
                if (voip.VOIPCallStatus == CallStatus.InProgress && voip.LyncStatus == LyncStatus.Connected)
                {
                    logger.Debug("Skype call is connected and is in-progress");    // Received Skype Connection Notification
                }
                else
                {
                    logger.Debug("Skype call not in progress");
                }

                // The whole item is serialised, not just the two status fields checked above.
                HelperSensing.ServiceConnectionHandle.OnEvent(JsonConvert.SerializeObject(item));
                logger.Debug("VOIP dispatched");
            }
            catch (Exception e)
            {
                logger.Error("Error communicating to server");
                logger.Debug("Exception" + e.ToString());
            }
        }
    }
}
