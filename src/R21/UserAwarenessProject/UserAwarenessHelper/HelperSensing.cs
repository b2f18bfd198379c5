/*
 * Starts the local sensing engine, attaches the VOIP listener and opens a duplex named-pipe
 * channel to the service, with the callback singleton taking start and stop requests. The static
 * fields are shared with the callback and listener classes: they drive sensing through
 * daemonSensing and report back through ServiceConnectionHandle. Sensing is created before the
 * connection, so a request that arrives over the channel finds daemonSensing already set. When the
 * channel faults or closes, one reconnect is tried. Another fault before a reconnect succeeds
 * exits the application.
 */
using ContextService.WcfService;
using com.intel.context.item;
using System;
using System.Net.Security;
using System.ServiceModel;
using System.Windows.Forms;

namespace UserAwarenessHelper
{
    class HelperSensing
    {
        static internal DuplexChannelFactory<IHelperSensing> helperFactory = null;
        static internal ICommunicationObject helperChannel = null;
        static public IHelperSensing ServiceConnectionHandle;

        static private ContextService.Logger logger = new ContextService.Logger();

        static public com.intel.context.Sensing daemonSensing;
        /// <summary>
        /// Set when a reconnect starts, and cleared only when CreateConnectionToServer reaches its
        /// end.
        /// </summary>
        static private bool reconnectAttempted = false;

        static public void ConnectToServerAndStartSensing()
        {
            // If a step throws, the steps after it are skipped and the error is only logged; no
            // connection is made if sensing fails to start.
            try
            {
                StartSensing();

                AddListeners();

                CreateConnectionToServer();
            }
            catch (Exception e)
            {
                logger.Error("Helper process error creating connection to service");
                logger.Debug(e.Message);
            }
        }

        static private void CreateConnectionToServer()
        {
            NetNamedPipeBinding helperBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
            // An unlimited receive timeout keeps the idle channel from being closed for
            // inactivity.
            helperBinding.ReceiveTimeout = TimeSpan.MaxValue;
            // Added for security and authentication
            helperBinding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
            EndpointAddress endPointAddress = new EndpointAddress("net.pipe://localhost/v1/sensing/helper");
            helperFactory = new DuplexChannelFactory<IHelperSensing>(new InstanceContext(HelperSensingCallback.GetInstance()), helperBinding, endPointAddress);
            ServiceConnectionHandle = helperFactory.CreateChannel();
            helperChannel = (ICommunicationObject)ServiceConnectionHandle;
            // Faulted and Closed share one handler, so either one starts the reconnect logic.
            helperChannel.Faulted += new EventHandler(DaemonFaultedOrClosedHandler);
            helperChannel.Closed += new EventHandler(DaemonFaultedOrClosedHandler);

            // This is a two-way call, so it waits for the service to reply. Any failure here
            // throws before the reconnect flag is cleared.
            ServiceConnectionHandle.ConnectToService();
            logger.Info("Helper process connected to Service");
            reconnectAttempted = false;
        }

        static private void StartSensing()
        {
            daemonSensing = new com.intel.context.Sensing();
            daemonSensing.Start();
            logger.Debug("Helper sensing initialized");
        }

        static private void AddListeners()
        {
            daemonSensing.AddContextTypeListener(ContextType.VOIP, new UserAwarenessHelper.Listeners.VoipListener());
            logger.Debug("Helper added to VOIP ContextType Listener");
        }

        static private void DaemonFaultedOrClosedHandler(object sender, EventArgs e)
        {
            try
            {
                logger.Debug("Caught Helper Communication Faulted or Closed Event");
                // This is the second event with no successful reconnect in between.
                // Application.Exit ends the message loop that Program.Main is blocked in.
                if (reconnectAttempted == true)
                {
                    logger.Debug("Reconnect already attempted once, Helper killing itself");
                    Application.Exit();
                }
                else
                {
                    reconnectAttempted = true;
                    // This replaces the static factory and channel. If it throws, the flag stays
                    // true, so the next Faulted or Closed event exits.
                    CreateConnectionToServer();
                    logger.Debug(string.Format("After reconnecting, Helper Communication State = {0}", helperChannel.State));
                }
            }
            catch (Exception ex)
            {
                logger.Error("Helper process error in fault/closed handler");
                logger.Debug(ex.Message);
            }
        }
    }
}
