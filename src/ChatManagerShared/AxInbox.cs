using Serilog;

namespace ChatManagerShared
{
    /// <summary>Hands a contact's text to the chatbot and each of its answers back to the contact.</summary>
    public class AxInbox
    {
        public delegate Task<List<string>> BotProcessHandler(string senderId, string senderName, string text, string type);
        public delegate Task SendMessageHandler(string to, string text);

        public BotProcessHandler botProcess;
        public SendMessageHandler sendMessage;
        public Account Account;

        public AxInbox(Account account)
        {
            Account = account;
        }

        /// <summary>Not awaited by its caller, so every failure is logged here.</summary>
        public async void AddMessage(string senderId, string senderName, string text, string type)
        {
            try
            {
                if (botProcess == null || string.IsNullOrEmpty(text)) return;
                foreach (var answer in await botProcess(senderId, senderName, text, type))
                    await sendMessage(senderId, answer);
            }
            catch (Exception ex)
            {
                Log.Error($"AxInbox.AddMessage: {ex.Message}");
            }
        }
    }
}
