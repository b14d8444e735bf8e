// Stand-in for the framework's queue helper (Seagull.Framework.MSMQ): lets every account use a
// queue it creates.
using System.Messaging;

namespace Seagull.Framework.MSMQ
{
    public static class MSMQQueueCreator
    {
        public static void SetQueuePermissions(MessageQueue messageQueue)
        {
            messageQueue.SetPermissions("Everyone", MessageQueueAccessRights.FullControl, AccessControlEntryType.Allow);
        }
    }
}
