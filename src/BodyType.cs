/*
 * Numbers the kinds of message body from 1 to 23. No member takes 0 or 8, so default(BodyType)
 * matches no named member.
 */
namespace BrataVel
{
    public enum BodyType
    {
        Default = 1, Audio = 2, Image = 3, Video = 4, Document = 5, Notif = 6, Sticker = 7, Location = 9, Order = 10,
        Product = 11, Contact = 12, ContactsArray = 13,Interactive = 14, PollCreation = 15,UnSupport = 16, LimitStorage = 17,
        LimitChannel = 18, InteractiveList = 19, InteractiveListReply = 20, InteractiveBtn = 21, InteractiveBtnReply = 22,EditedMessage = 23
    }
}
