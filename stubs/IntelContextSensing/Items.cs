// Stand-in for the Intel Context Sensing SDK: context types, items, errors and listeners.
namespace com.intel.context.item
{
    public class ContextType
    {
        public static readonly ContextType VOIP = new ContextType("urn:x-intel:context:type:device:voip");

        public string Identifier { get; private set; }

        private ContextType(string identifier)
        {
            Identifier = identifier;
        }

        public static ContextType FromIdentifier(string identifier)
        {
            return identifier == VOIP.Identifier ? VOIP : null;
        }
    }

    public abstract class Item
    {
    }
}

namespace com.intel.context.error
{
    public enum ErrorCode
    {
        NO_HANDLER_FOUND
    }

    public class ContextError
    {
        public ErrorCode Code { get; private set; }
        public string Message { get; private set; }

        public ContextError(ErrorCode code, string message)
        {
            Code = code;
            Message = message;
        }
    }
}

namespace com.intel.context.listeners
{
    using com.intel.context.error;
    using com.intel.context.item;

    public interface IContextListener
    {
        void onError(ContextError error);
        void onSuccess(Item item);
    }
}
