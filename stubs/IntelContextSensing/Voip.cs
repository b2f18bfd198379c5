// Stand-in for the Intel Context Sensing SDK: the VOIP provider. The Skype for Business (Lync) client
// cannot run here, so its state is read from the text file named by LYNC_STATE_FILE ("<CallStatus> <LyncStatus>").
using com.intel.context.error;
using com.intel.context.item;
using com.intel.context.listeners;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace com.intel.context.providers
{
    public interface IProviderOptions
    {
    }
}

namespace com.intel.context.providers.voip
{
    public enum CallStatus
    {
        NotInProgress,
        InProgress
    }

    public enum LyncStatus
    {
        Disconnected,
        Connected
    }

    public class VOIPOptions : IProviderOptions
    {
    }

    public class VOIPItem : Item
    {
        public CallStatus VOIPCallStatus { get; private set; }
        public LyncStatus LyncStatus { get; private set; }

        public VOIPItem(CallStatus callStatus, LyncStatus lyncStatus)
        {
            VOIPCallStatus = callStatus;
            LyncStatus = lyncStatus;
        }
    }

    internal class VoipProvider
    {
        private const int PollMilliseconds = 200;
        private readonly List<IContextListener> listeners;
        private volatile bool on = true;

        internal VoipProvider(List<IContextListener> listeners)
        {
            this.listeners = listeners;
            new Thread(Poll) { IsBackground = true, Name = "VOIP provider" }.Start();
        }

        internal bool IsOn
        {
            get { return on; }
        }

        internal void Stop()
        {
            on = false;
        }

        private IContextListener[] Listeners()
        {
            lock (listeners)
            {
                return listeners.ToArray();
            }
        }

        private void Poll()
        {
            string last = null;
            while (on)
            {
                var path = Environment.GetEnvironmentVariable("LYNC_STATE_FILE");
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    on = false;
                    var error = new ContextError(ErrorCode.NO_HANDLER_FOUND, "The Lync client is not running");
                    foreach (var listener in Listeners())
                    {
                        listener.onError(error);
                    }
                    return;
                }

                string text = null;
                try
                {
                    text = File.ReadAllText(path).Trim();
                }
                catch (IOException)
                {
                }

                if (text != null && text != last)
                {
                    last = text;
                    var parts = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 2 && Enum.TryParse(parts[0], out CallStatus callStatus) && Enum.TryParse(parts[1], out LyncStatus lyncStatus) && on)
                    {
                        foreach (var listener in Listeners())
                        {
                            listener.onSuccess(new VOIPItem(callStatus, lyncStatus));
                        }
                    }
                }

                Thread.Sleep(PollMilliseconds);
            }
        }
    }
}
