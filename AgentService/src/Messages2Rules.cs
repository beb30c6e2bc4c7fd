/*
 * Task argument naming the database message ids whose rules should run again.
 */
using AgentCore;

namespace AgentService
{
    public class Messages2Rules
    {
        public readonly string MsgDbIds;

        public Messages2Rules(string msgDbIds)
        {
            MsgDbIds = msgDbIds;
        }

        public override string ToString()
        {
            return $"Список сообщений = '{MsgDbIds}'";
        }
    }
}
