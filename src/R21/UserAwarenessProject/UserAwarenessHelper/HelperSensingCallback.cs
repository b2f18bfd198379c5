/*
 * Receives start and stop requests from the service over the duplex channel and turns them into
 * enable and disable calls on HelperSensing.daemonSensing. VOIP is the only context type it
 * handles. A single lazily created instance serves as the callback object, and its lock keeps a
 * start and a stop from running at the same time. Errors are logged rather than rethrown, so the
 * service's two-way calls return normally.
 */
using ContextService;
using ContextService.WcfService;
using com.intel.context.item;
using System;
using System.ServiceModel;

namespace UserAwarenessHelper
{
    /// <summary>
    /// Exception details go into faults sent to the service, and callback transactions time out
    /// after eight seconds.
    /// </summary>
    [CallbackBehavior(IncludeExceptionDetailInFaults = true, UseSynchronizationContext = true, TransactionTimeout = "00:00:08")]
    class HelperSensingCallback : IHelperSensingCallback
    {
        /// <summary>
        /// Created on the first GetInstance call and reused after that.
        /// </summary>
        static private HelperSensingCallback helperSensingCallback = null;

        static private Logger logger = new Logger();

        private readonly object mutex = new object();

        private HelperSensingCallback()
        {
        }

        /// <summary>
        /// HelperSensing and VoipListener both get this instance, so a stop from either one goes
        /// through the same lock.
        /// </summary>
        static public HelperSensingCallback GetInstance()
        {
            if (helperSensingCallback == null)
            {
                helperSensingCallback = new HelperSensingCallback();
            }

            return helperSensingCallback;
        }

        /// <summary>
        /// The call runs inside a transaction scope that completes automatically when the method
        /// returns normally.
        /// </summary>
        [OperationBehavior(TransactionScopeRequired = true, TransactionAutoComplete = true)]
        public void StartProvider(string ContextTypeUrn, object providerOptions)
        {
            try
            {
                logger.Debug("Start: Before");                
                // Serialises this call with StopProvider on the same instance.
                lock (mutex)
                {
                    logger.Debug("Start: Acquired");

                    EnableSensing(ContextTypeUrn);

                    logger.Info ("Enabled provider " + ContextTypeUrn);
                }
                logger.Debug("Start: After");
            }
            catch (Exception e)
            {
                logger.Error("Helper process error starting provider");
                logger.Debug(e.Message);
            }

            return;
        }

        public void StopProvider(string ContextTypeUrn)
        {
            try
            {
                logger.Debug("Stop: Before");
                logger.Info("Stopping " + ContextTypeUrn);
                lock (mutex)
                {
                    logger.Debug("Stop: Acquired");
                    // Only the VOIP identifier is acted on; null or any other URN passes through
                    // with just the log lines.
                    if (ContextTypeUrn != null && ContextTypeUrn == ContextType.VOIP.Identifier)
                    {
                        // The null-conditional skips the call if sensing was never started.
                        HelperSensing.daemonSensing?.DisableSensing(ContextType.VOIP);

                        logger.Debug("Helper sensing disabled VOIP");
                    }
                }
                logger.Debug("Stop: After");

                return;
            }
            catch (Exception e)
            {
                logger.Error("Helper process error stopping provider");
                logger.Debug(e.Message);
            }
        }

        /// <summary>
        /// Any exception, including an unrecognised URN, is caught here and stops the whole sensing
        /// engine, not just one provider.
        /// </summary>
        internal void EnableSensing(string ContextTypeUrn, com.intel.context.providers.IProviderOptions providerOptions = null)
        {
            try
            {
                logger.Debug("Helper enabling sensing for Urn: " + ContextTypeUrn);
                if (ContextType.FromIdentifier(ContextTypeUrn) == ContextType.VOIP)         // VOIP: urn:x-intel:context:type:device:voip
                {
                    com.intel.context.providers.voip.VOIPOptions options = new com.intel.context.providers.voip.VOIPOptions();
                    HelperSensing.daemonSensing.EnableSensing(ContextType.VOIP, options);
                    logger.Debug("VOIP Provider started");
                }
                else
                {
                    // Thrown into this method's own catch, which stops sensing and logs the error.
                    throw new Exception("Cannot recognize Urn: " + ContextTypeUrn);
                }
            }
            catch (Exception e)
            {
                HelperSensing.daemonSensing.Stop();

                logger.Error("Helper process error enabling sensing");
                logger.Debug(e.Message);
            }
        }
    }
}
