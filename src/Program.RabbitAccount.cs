/*
 * Turns one incoming WhatsApp message into a RabbitMsg and publishes it as JSON to a RabbitMQ
 * queue named from Queue_Web and Cfg.Rabbit_Domain. RabbitAccount first creates a RabbitMQAgent
 * for that queue, then fills three records: Data (a Campaign holding the message key, group
 * description and channel name), Detail (a CampaignResult holding the body and its BodyType) and
 * Contact (the group subject or sender id). A switch on the message type decides where the body
 * goes, downloading media through DownloadMedia or uploading thumbnails through ApiHelper. Reply
 * links are appended to Data.BodyText with a marker. An exception while building stops the
 * publish, and every error is logged with the last Step reached.
 */
using ChatManagerShared;
using static ChatManagerShared.ChatM;
using ChatManagerShared.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Web;
using Websocket.Client;

namespace BrataVel
{
    public partial class Program
    {
        /// <summary>
        /// Builds and publishes one record per call and never rethrows; callers see success or
        /// failure only in the log. tipeMsg selects the switch case and may be rewritten for
        /// view-once media. msgId becomes Data.Id. AgentId ends up in Detail.Note after its marker
        /// is stripped. dariCRM set to true forces the channel name to "WhatsApp" even when the
        /// account's own user name is known.
        /// </summary>
        public static async Task RabbitAccount(WhatsappMessage message, string tipeMsg, string AgentId = "0", long msgId = 0, bool dariCRM = false)
        {
            // Step is overwritten as the work moves on (4, 5, 6, 7, 8, 9, then 99 before
            // publishing). Both catch blocks print it, so a log line such as "RabbitAccount step
            // 6: ..." shows that the failure happened while the message body was being built.
            var Step = 0;
            try
            {
                Step = 4;
                // The argument dictionary is handed to the agent with the queue name.
                // x-message-ttl is RabbitMQ's per-queue message lifetime in milliseconds, so
                // messages left unread longer than RabbitExpired are dropped by the broker.
                Dictionary<string, object?> arg = new();
                arg.Add("x-message-ttl", RabbitExpired);

                // The agent is created outside the inner try. A failure here skips the record
                // build and is logged by the outer catch with Step 4. The queue name is Queue_Web,
                // a hyphen, then Cfg.Rabbit_Domain, so Queue_Web "web" with domain "d1" gives
                // "web-d1". The publish at the end uses the same expression for its routing key.
                RabbitMQAgent rabbitMqAgent = new(clientAgent, Account, Queue_Web + "-" + Cfg.Rabbit_Domain, true, auto_delete: false, exlusive: false, arg: arg);
                Step = 5;

                RabbitMsg rabbitMsg = new();
                Campaign Data = new();
                CampaignResult Detail = new();
                CampaignContact Contact = new();
                // Gate for publishing. It starts true and only the inner catch clears it, so a
                // partly built rabbitMsg is never sent.
                bool LolosTryCatch = true;
                // Set by any case that finds a quoted message. It decides Detail.Status further
                // down: 11 for a reply, 1 otherwise.
                bool isReply = false;
                // An empty Group means grp.data is null unless group info is loaded. Contact.Name
                // and rabbitMsg.ToName test that null to choose between the group subject and the
                // sender id.
                Group grp = new Group();

                try
                {
                    // _lstUser is keyed by the account id as a string. When the account is absent,
                    // SenderId and SenderName stay null. SenderId then falls back to message.token
                    // when rabbitMsg is finished, and ChannelNm falls back to "WhatsApp".
                    var isExist = _lstUser.ContainsKey(Account.Id.ToString());
                    if (isExist)
                    {
                        // Only the text before the first colon is kept, so a user id such as
                        // "abc:7@x" gives "abc". An id with no colon is kept whole.
                        rabbitMsg.SenderId = _lstUser[Account.Id.ToString()].user.id.Split(':')[0];
                        rabbitMsg.SenderName = _lstUser[Account.Id.ToString()].user.name;
                    }

                    Step = 6;
                    //Data
                    Data.Id = msgId;
                    Data.Name = null;

                    // A message counts as a group message when it carries a participant or when
                    // its remoteJid contains "@g.us". Either condition alone is enough.
                    var isGroup = message.key.participant != null || message.key.remoteJid.Contains("@g.us");
                    if (isGroup)
                    {
                        // GetGrup is queried by account id and message id. A null result leaves
                        // grp empty, so the record is built as if it came from a single sender and
                        // Data.Desc is not assigned.
                        var grpStr = await GetGrup(Account.Id.ToString(), message.id);
                        if (grpStr != null)
                        {
                            grp = JsonConvert.DeserializeObject<Group>(grpStr);
                            if (grp.data != null)
                            {
                                Dictionary<string, object?> grpDt = new();
                                grpDt.Add("Author", null);
                                grpDt.Add("Desc", grp.data.desc);
                                // The description is stored with a fixed prefix and a JSON
                                // payload. A group whose desc is "Team" gives
                                // grup[-|<=GrupWA=>|-]{"Author":null,"Desc":"Team"}. Author is
                                // always null here.
                                Data.Desc = "grup[-|<=GrupWA=>|-]" + JsonConvert.SerializeObject(grpDt);
                            }
                        }
                    }
                    else
                    {
                        Data.Desc = null;
                    }

                    Data.Status = 0;
                    // Start and End get the same UTC moment (DateTime.Now converted to UTC). They
                    // are read two calls apart, so they can differ by the clock's tick between the
                    // calls.
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = 1;
                    // The sender's display name is used only when the account was found in
                    // _lstUser and the call does not come from the CRM. In every other case the
                    // channel is named "WhatsApp".
                    Data.ChannelNm = rabbitMsg.SenderName != null && !dariCRM ? rabbitMsg.SenderName : "WhatsApp";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    // BodyText starts as the message key id. Reply handling appends the marker and
                    // the quoted message's StanzaId: key "ABC" quoting "XYZ" gives
                    // "ABC[-|<=IdAlias=>|-]XYZ". The edited-message case replaces this value
                    // instead of appending to it.
                    Data.BodyText = message.key.id;
                    Data.BodyHtml = "";

                    #region Detail
                    //Detail
                    if (tipeMsg == "viewOnceMessageV2")
                    {
                        // View-once media is unwrapped before the switch. The inner video or image
                        // is copied to the top-level message and tipeMsg is renamed, so the normal
                        // video or image case and DownloadMedia handle it. If the wrapper holds
                        // neither, tipeMsg keeps its value and the switch's default branch logs
                        // it.
                        var viewOnceMsg = message.message.viewOnceMessageV2;
                        if(viewOnceMsg != null){
                            if (viewOnceMsg.message.videoMessage != null)
                            {
                                tipeMsg = "videoMessage";
                                message.message.videoMessage = viewOnceMsg.message.videoMessage;
                            }
                            else if (viewOnceMsg.message.imageMessage != null)
                            {
                                tipeMsg = "imageMessage";
                                message.message.imageMessage = viewOnceMsg.message.imageMessage;
                            }
                        }
                    }

                    // Cases that set no BodyType keep Default (text). This includes the
                    // messageContextInfo case.
                    Detail.BodyType = (int)BodyType.Default;
                    // Each case fills a different field. Text goes to Detail.Body. Media captions
                    // go to Data.Body and the downloaded file to Detail.Body. Contacts, locations,
                    // products, orders and polls go to Data.BodyHtml as JSON. A case can change
                    // Detail.BodyType after setting it, as the storage-limit and interactive
                    // branches do.
                    switch (tipeMsg)
                    {
                        // Plain text with optional reply context. Without extendedTextMessage no
                        // body is set and BodyType stays Default.
                        case "extendedTextMessage":
                            if (message.message.extendedTextMessage != null)
                            {
                                if (message.message.extendedTextMessage.contextInfo != null)
                                {
                                    if (message.message.extendedTextMessage.contextInfo.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.extendedTextMessage.contextInfo.StanzaId;
                                    }
                                }
                                Detail.Body = message.message.extendedTextMessage.text;
                            }
                            break;
                        // BodyType is set before the null check, so even an empty edit is stored
                        // as EditedMessage. BodyText is replaced with the key id carried in the
                        // protocol message, which points the record at the message being edited.
                        // The new text comes from the first source present, in this order:
                        // conversation, image caption, video caption, extended text.
                        case "editedMessage":
                            Detail.BodyType = (int)BodyType.EditedMessage;
                            if (message.message.editedMessage != null)
                            {
                                var editedMessage = message.message.editedMessage.message.protocolMessage.editedMessage;
                                Data.BodyText = message.message.editedMessage.message.protocolMessage.key.id;
                                if (editedMessage.conversation != null)
                                {
                                    Detail.Body = editedMessage.conversation;
                                }
                                else if (editedMessage.imageMessage?.caption != null)
                                {
                                    Detail.Body = editedMessage.imageMessage?.caption;
                                }
                                else if (editedMessage.videoMessage?.caption != null)
                                {
                                    Detail.Body = editedMessage.videoMessage?.caption;
                                }
                                else if (editedMessage.extendedTextMessage != null)
                                {
                                    if (editedMessage.extendedTextMessage.contextInfo != null)
                                    {
                                        if (editedMessage.extendedTextMessage.contextInfo.QuotedMessage != null)
                                        {
                                            isReply = true;
                                            // This line rebuilds BodyText from the protocol key
                                            // instead of appending, because BodyText was already
                                            // replaced a few lines above. The result is the edited
                                            // message's id, the marker, then the quoted StanzaId.
                                            Data.BodyText = message.message.editedMessage.message.protocolMessage.key.id + "[-|<=IdAlias=>|-]" + editedMessage.extendedTextMessage.contextInfo.StanzaId;
                                        }
                                    }
                                    Detail.Body = editedMessage.extendedTextMessage.text;
                                }
                            }
                            break;
                        // The parts that are present are joined with blank lines. Title "Hi" and
                        // footer "Bye" with no content give "Hi\n\nBye". Content alone gives
                        // "Body\n\n", with the trailing separator kept. Without hydratedTemplate,
                        // Body is left unassigned.
                        case "templateMessage":
                            if (message.message.templateMessage != null)
                            {
                                TemplateMessage templateMsg = message.message.templateMessage;
                                if(templateMsg.hydratedTemplate != null){
                                    Detail.Body = "";
                                    if(templateMsg.hydratedTemplate.hydratedTitleText != null){
                                        Detail.Body += templateMsg.hydratedTemplate.hydratedTitleText + "\n\n";
                                    }
                                    if(templateMsg.hydratedTemplate.hydratedContentText != null){
                                        Detail.Body += templateMsg.hydratedTemplate.hydratedContentText + "\n\n";
                                    }
                                    if(templateMsg.hydratedTemplate.hydratedFooterText != null){
                                        Detail.Body += templateMsg.hydratedTemplate.hydratedFooterText;
                                    }
                                }
                            }
                            break;
                        case "conversation":
                            // No null check: if message.message is null, this throws and the inner
                            // catch stops the publish.
                            Detail.Body = message.message.conversation;
                            break;
                        // The caption goes to Data.Body. Detail.Body receives the DownloadMedia
                        // result, the storage-limit state or a placeholder. Reply detection here
                        // uses null-conditional access, so a missing imageMessage skips it without
                        // throwing.
                        case "imageMessage":
                            Detail.BodyType = (int)BodyType.Image;
                            Data.Body = message.message?.imageMessage?.caption;
                            if (message.message?.imageMessage?.contextInfo != null)
                            {
                                if (message.message.imageMessage.contextInfo.QuotedMessage != null)
                                {
                                    isReply = true;
                                    Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.imageMessage.contextInfo.StanzaId;
                                }
                            }
                            // DownloadMedia reads the media from the whole message, which is why
                            // the view-once and document-with-caption branches move media to the
                            // top level first. It has three outcomes: null gives the placeholder,
                            // a marked string is a notice, and anything else is stored as the body
                            // unchanged.
                            var base64Image = await DownloadMedia(message);
                            if (base64Image != null)
                            {
                                // A result that contains the marker is an error notice, not a
                                // file. The text after the first marker is compared with the
                                // storage-limit message. That message alone turns the record into
                                // LimitStorage with no body. Any other notice leaves Body unset and
                                // keeps the media type.
                                if (base64Image.Contains("[-|<=obsalin=>|-]"))
                                {
                                    //Melakukan replace [-|<=obsalin=>|-] yang dimana di ini untuk handle gambar tidak support dan ukuran yang terlalu besar
                                    base64Image = base64Image.Split("[-|<=obsalin=>|-]")[1];

                                    // The match needs this exact text. Split at index 1 keeps only
                                    // the part between the first and second marker, so any text
                                    // after a second marker is not compared.
                                    if(base64Image == "Your storage reached limit. Upgrade your storage limit to upload new Files"){
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                } else {
                                    Detail.Body = base64Image;
                                }
                            }
                            else
                            {
                                //Gambar tidak support Kemungkinan viewonce karena baileys tidak support untuk viewonce
                                //Error code: 422
                                //Reference: https://github.com/WhiskeySockets/Baileys/issues/1218
                                Dictionary<string, object?> placeholder = new();
                                placeholder.Add("Filename", "https://assets.example/Inbox/img/image-not-found.jpg");
                                placeholder.Add("OriginalName", "File Not Support");
                                placeholder.Add("FileSize", "0 KB");

                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        // Same flow as the image case. The caption goes to Data.Body and the
                        // download result, notice state or placeholder goes to Detail.Body.
                        case "videoMessage":
                            Detail.BodyType = (int)BodyType.Video;
                            Data.Body = message.message?.videoMessage?.caption;
                            if (message.message?.videoMessage?.contextInfo != null)
                            {
                                if (message.message.videoMessage.contextInfo.QuotedMessage != null)
                                {
                                    isReply = true;
                                    Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.videoMessage.contextInfo.StanzaId;
                                }
                            }
                            var base64Video = await DownloadMedia(message);
                            if (base64Video != null)
                            {
                                if (base64Video.Contains("[-|<=obsalin=>|-]"))
                                {
                                    //Melakukan replace [-|<=obsalin=>|-] yang dimana di ini untuk handle gambar tidak support dan ukuran yang terlalu besar
                                    base64Video = base64Video.Split("[-|<=obsalin=>|-]")[1];

                                    if(base64Video == "Your storage reached limit. Upgrade your storage limit to upload new Files"){
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                } else {
                                    Detail.Body = base64Video;
                                }
                            }
                            else
                            {
                                //Gambar tidak support Kemungkinan viewonce karena baileys tidak support untuk viewonce
                                //Error code: 422
                                //Reference: https://github.com/WhiskeySockets/Baileys/issues/1218
                                Dictionary<string, object?> placeholder = new();
                                placeholder.Add("Filename", "https://assets.example/Inbox/img/image-not-found.jpg");
                                placeholder.Add("OriginalName", "File Not Support");
                                placeholder.Add("FileSize", "0 KB");

                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        // Unlike image and video, documentMessage and its contextInfo are read
                        // without a null check, so a missing documentMessage throws and the inner
                        // catch stops the publish. A successful download is expected to be a JSON
                        // object and is rewritten, not stored as is.
                        case "documentMessage":
                            Detail.BodyType = (int)BodyType.Document;
                            if (message.message.documentMessage.contextInfo != null)
                            {
                                if (message.message.documentMessage.contextInfo.QuotedMessage != null)
                                {
                                    isReply = true;
                                    Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.documentMessage.contextInfo.StanzaId;
                                }
                            }
                            var base64Document = await DownloadMedia(message);
                            if (base64Document != null)
                            {
                                if (base64Document.Contains("[-|<=obsalin=>|-]"))
                                {
                                    //Melakukan replace [-|<=obsalin=>|-] yang dimana di ini untuk handle gambar tidak support dan ukuran yang terlalu besar
                                    base64Document = base64Document.Split("[-|<=obsalin=>|-]")[1];

                                    if(base64Document == "Your storage reached limit. Upgrade your storage limit to upload new Files"){
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                } else {
                                    // The download result is parsed into a JObject so OriginalName
                                    // can be overwritten with the file name the sender supplied.
                                    // {"Filename":"a.bin","OriginalName":"x"} with fileName
                                    // "report.pdf" becomes
                                    // {"Filename":"a.bin","OriginalName":"report.pdf"}. JSON text
                                    // "null" parses to null and leaves Body unset.
                                    dynamic dt = JsonConvert.DeserializeObject<object>(base64Document);
                                    if (dt != null)
                                    {
                                        dt.OriginalName = message.message.documentMessage.fileName;
                                        Detail.Body = JsonConvert.SerializeObject(dt);
                                    }
                                }
                            }
                            else
                            {
                                //Gambar tidak support Kemungkinan viewonce karena baileys tidak support untuk viewonce
                                //Error code: 422
                                //Reference: https://github.com/WhiskeySockets/Baileys/issues/1218
                                Dictionary<string, object?> placeholder = new();
                                placeholder.Add("Filename", "https://assets.example/Inbox/img/image-not-found.jpg");
                                placeholder.Add("OriginalName", "File Not Support");
                                placeholder.Add("FileSize", "0 KB");

                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        // The document sits one level deeper, under
                        // documentWithCaptionMessage.message. The reply check reads it there, so
                        // it has to run before the move a few lines below, which clears that inner
                        // reference.
                        case "documentWithCaptionMessage":
                            Detail.BodyType = (int)BodyType.Document;
                            if (message.message.documentWithCaptionMessage.message.documentMessage.contextInfo != null)
                            {
                                if (message.message.documentWithCaptionMessage.message.documentMessage.contextInfo.QuotedMessage != null)
                                {
                                    isReply = true;
                                    Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.documentWithCaptionMessage.message.documentMessage.contextInfo.StanzaId;
                                }
                            }
                            // The inner document is moved to the top level and the inner copy is
                            // cleared, so DownloadMedia sees an ordinary document message. From
                            // here on the file name is read from message.message.documentMessage.
                            message.message.documentMessage = message.message.documentWithCaptionMessage.message.documentMessage;
                            message.message.documentWithCaptionMessage.message.documentMessage = null;

                            var base64DocumentCaption = await DownloadMedia(message);
                            if (base64DocumentCaption != null)
                            {
                                if (base64DocumentCaption.Contains("[-|<=obsalin=>|-]"))
                                {
                                    //Melakukan replace [-|<=obsalin=>|-] yang dimana di ini untuk handle gambar tidak support dan ukuran yang terlalu besar
                                    base64DocumentCaption = base64DocumentCaption.Split("[-|<=obsalin=>|-]")[1];

                                    if(base64DocumentCaption == "Your storage reached limit. Upgrade your storage limit to upload new Files"){
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                } else {
                                    dynamic dt = JsonConvert.DeserializeObject<object>(base64DocumentCaption);
                                    if (dt != null)
                                    {
                                        dt.OriginalName = message.message.documentMessage.fileName;
                                        Detail.Body = JsonConvert.SerializeObject(dt);
                                    }
                                }
                            }
                            else
                            {
                                Dictionary<string, object?> placeholder = new();
                                placeholder.Add("Filename", "https://assets.example/Inbox/img/image-not-found.jpg");
                                placeholder.Add("OriginalName", "File Not Support");
                                placeholder.Add("FileSize", "0 KB");

                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        // Stickers follow the media flow, but a failed download gets a
                        // sticker-specific placeholder image with empty OriginalName and FileSize
                        // instead of "File Not Support" and "0 KB".
                        case "stickerMessage":
                            Detail.BodyType = (int)BodyType.Sticker;
                            if (message.message.stickerMessage.contextInfo != null)
                            {
                                if (message.message.stickerMessage.contextInfo.QuotedMessage != null)
                                {
                                    isReply = true;
                                    Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.stickerMessage.contextInfo.StanzaId;
                                }
                            }

                            var base64Sticker = await DownloadMedia(message);
                            if (base64Sticker != null)
                            {
                                if (base64Sticker.Contains("[-|<=obsalin=>|-]"))
                                {
                                    //Melakukan replace [-|<=obsalin=>|-] yang dimana di ini untuk handle gambar tidak support dan ukuran yang terlalu besar
                                    base64Sticker = base64Sticker.Split("[-|<=obsalin=>|-]")[1];

                                    if(base64Sticker == "Your storage reached limit. Upgrade your storage limit to upload new Files"){
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                } else {
                                    Detail.Body = base64Sticker;
                                }
                            }
                            else
                            {
                                //Sticker tidak support Kemungkinan viewonce karena baileys tidak support untuk viewonce
                                //Error code: 422
                                //Reference: https://github.com/WhiskeySockets/Baileys/issues/1218
                                Dictionary<string, object?> placeholder = new();
                                placeholder.Add("Filename", "https://assets.example/Inbox/img/sticker-not-support.png");
                                placeholder.Add("OriginalName", "");
                                placeholder.Add("FileSize", "");
                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        // The vCard text is stored raw in Data.BodyHtml. Detail.Body is not
                        // assigned, so consumers read contacts from BodyHtml.
                        case "contactMessage":
                            Detail.BodyType = (int)BodyType.Contact;
                            if(message.message.contactMessage != null){
                                if (message.message.contactMessage.contextInfo != null)
                                {
                                    if (message.message.contactMessage.contextInfo.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.contactMessage.contextInfo.StanzaId;
                                    }
                                }
                                Data.BodyHtml = message.message.contactMessage.vcard;
                            }
                            break;
                        case "contactsArrayMessage":
                            Detail.BodyType = (int)BodyType.ContactsArray;
                            if (message.message.contactsArrayMessage != null)
                            {
                                if (message.message.contactsArrayMessage.contextInfo != null)
                                {
                                    if (message.message.contactsArrayMessage.contextInfo.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.contactsArrayMessage.contextInfo.StanzaId;
                                    }
                                }
                                // Select is lazy. The vCards are enumerated only when the next
                                // line serializes them, giving a JSON array of strings.
                                IEnumerable<string> vcards = message.message.contactsArrayMessage.contacts.Select(c => c.vcard);
                                // BodyHtml is the vCard array, the "[-<=|[]|=>-]" marker, then the
                                // display name of the first contact only. Two contacts with vCards
                                // v1 and v2, the first named "Ana", give
                                // ["v1","v2"][-<=|[]|=>-]Ana. Joining a one-element array returns
                                // that element unchanged.
                                Data.BodyHtml = JsonConvert.SerializeObject(vcards) + "[-<=|[]|=>-]" + string.Join(",", new string[] { message.message.contactsArrayMessage.contacts[0].displayName });
                            }
                            break;
                        // Audio follows the media flow without a caption. audioMessage is read
                        // without a null check before the download.
                        case "audioMessage":
                            Detail.BodyType = (int)BodyType.Audio;
                            if (message.message.audioMessage.contextInfo != null)
                            {
                                if (message.message.audioMessage.contextInfo.QuotedMessage != null)
                                {
                                    isReply = true;
                                    Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.audioMessage.contextInfo.StanzaId;
                                }
                            }

                            var base64Audio = await DownloadMedia(message);
                            if (base64Audio != null)
                            {
                                if (base64Audio.Contains("[-|<=obsalin=>|-]"))
                                {
                                    //Melakukan replace [-|<=obsalin=>|-] yang dimana di ini untuk handle gambar tidak support dan ukuran yang terlalu besar
                                    base64Audio = base64Audio.Split("[-|<=obsalin=>|-]")[1];

                                    if(base64Audio == "Your storage reached limit. Upgrade your storage limit to upload new Files"){
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                } else {
                                    Detail.Body = base64Audio;
                                }
                            }
                            else
                            {
                                Dictionary<string, object?> placeholder = new();
                                placeholder.Add("Filename", "https://assets.example/Inbox/img/image-not-found.jpg");
                                placeholder.Add("OriginalName", "File Not Support");
                                placeholder.Add("FileSize", "0 KB");

                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        case "locationMessage":
                            // The location JSON holds lat and lng as sent, loc with the address or
                            // "", and file with the upload result for the thumbnail or null when
                            // there is none. Detail.Body stays unassigned.
                            Detail.BodyType = (int)BodyType.Location;
                            if(message.message.locationMessage != null){
                                if (message.message.locationMessage.contextInfo != null)
                                {
                                    if (message.message.locationMessage.contextInfo.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.locationMessage.contextInfo.StanzaId;
                                    }
                                }
                                Dictionary<string, object?> MsgLokasi = new Dictionary<string, object?>();
                                MsgLokasi.Add("lat", message.message.locationMessage.degreesLatitude);
                                MsgLokasi.Add("lng", message.message.locationMessage.degreesLongitude);
                                // Only the address is stored under "loc", or "" when there is none.
                                MsgLokasi.Add("loc", message.message.locationMessage.address != null ? message.message.locationMessage.address : "");
                                // The thumbnail is uploaded as image/jpeg with the message key id
                                // as the last text argument. The upload is awaited only when
                                // jpegThumbnail is present; otherwise "file" is stored as JSON
                                // null.
                                MsgLokasi.Add("file", message.message.locationMessage.jpegThumbnail != null ? await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", message.message.locationMessage.jpegThumbnail, message.key.id, true) : null);
                                Data.BodyHtml = JsonConvert.SerializeObject(MsgLokasi);
                            }
                            break;
                        case "productMessage":
                            // The product image thumbnail is uploaded, its returned Filename
                            // becomes a link under Cfg.BaseUrl, and the product fields are
                            // serialized into Data.BodyHtml as a ChatM.Produk.
                            Detail.BodyType = (int)BodyType.Product;
                            if(message.message.productMessage != null){
                                if (message.message.productMessage.contextInfo != null)
                                {
                                    if (message.message.productMessage.contextInfo.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.productMessage.contextInfo.StanzaId;
                                    }
                                }

                                ChatM.Produk pesanProduk = new ChatM.Produk();
                                var mimeType = message.message.productMessage.product.productImage.mimetype;
                                var base64String = message.message.productMessage.product.productImage.jpegThumbnail;
                                byte[] bytes = Convert.FromBase64String(base64String);

                                // The upload result is parsed dynamically and only its Filename is
                                // used. With BaseUrl "base/" and Filename "f.jpg", Image becomes
                                // "base/upload/f.jpg".
                                var urlImage = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", mimeType, base64String, "", true);
                                dynamic? uploadResult = JsonConvert.DeserializeObject<object>(urlImage);

                                // priceAmount1000 carries the price multiplied by 1000, so
                                // "25000000" becomes 25000. double.Parse and harga.ToString use
                                // the current culture for the decimal separator.
                                double harga = double.Parse(message.message.productMessage.product.priceAmount1000);
                                harga /= 1000;

                                pesanProduk = new()
                                {
                                    Id = message.message.productMessage.product.productId,
                                    Name = message.message.productMessage.product.title,
                                    Image = string.Format("{0}upload/{1}", ChatM.Cfg.BaseUrl, uploadResult.Filename),
                                    Url = null,
                                    Price = harga.ToString(),
                                    Stock = null,
                                    Notes = message.message.productMessage.product.description != null ? message.message.productMessage.product.description : "-"
                                };

                                Data.BodyHtml = JsonConvert.SerializeObject(pesanProduk);
                            }
                            break;
                        case "orderMessage":
                            // The order becomes a flat JSON object in Data.BodyHtml with the keys
                            // foto, harga, uang, jumlah and nama.
                            Detail.BodyType = (int)BodyType.Order;
                            if(message.message.orderMessage != null){
                                if (message.message.orderMessage.contextInfo != null)
                                {
                                    if (message.message.orderMessage.contextInfo.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.orderMessage.contextInfo.StanzaId;
                                    }
                                }

                                Dictionary<string, object?> msgOrder = new Dictionary<string, object?>();
                                // A missing thumbnail is passed as an empty string. The raw upload
                                // response goes under "foto"; an empty response is replaced by a
                                // placeholder JSON string, so "foto" is always present.
                                var foto = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", message.message.orderMessage.thumbnail ?? "", "", true);
                                if (foto != "")
                                {
                                    msgOrder.Add("foto", foto);
                                }
                                else
                                {
                                    Dictionary<string, object?> placeholder = new();
                                    placeholder.Add("Filename", "https://assets.example/Inbox/img/image-not-found.jpg");
                                    placeholder.Add("OriginalName", "");
                                    placeholder.Add("FileSize", "");
                                    foto = JsonConvert.SerializeObject(placeholder);
                                    msgOrder.Add("foto", foto);
                                }
                                // totalAmount1000 is scaled the same way as product prices:
                                // "150000" gives harga 150. Currency code and item count are
                                // copied as sent.
                                double harga = double.Parse(message.message.orderMessage.totalAmount1000);
                                harga /= 1000;
                                msgOrder.Add("harga", harga);
                                msgOrder.Add("uang", message.message.orderMessage.totalCurrencyCode);
                                msgOrder.Add("jumlah", message.message.orderMessage.itemCount);
                                msgOrder.Add("nama", message.message.orderMessage.orderTitle);
                                
                                Data.BodyHtml = JsonConvert.SerializeObject(msgOrder);
                            }
                            break;
                        case "interactiveMessage":
                            // Only the first native-flow button is read. Its buttonParamsJson is
                            // parsed dynamically, and currency and reference_id go into the
                            // dictionary before the button name is checked, so every branch's
                            // BodyHtml contains mata_uang and id_pesanan.
                            Detail.BodyType = (int)BodyType.Interactive;
                            if (message.message.interactiveMessage != null)
                            {
                                if (message.message.interactiveMessage.contextInfo != null)
                                {
                                    if (message.message.interactiveMessage.contextInfo.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.interactiveMessage.contextInfo.StanzaId;
                                    }
                                }
                                
                                Dictionary<string, object?> msgOrder = new Dictionary<string, object?>();
                                var buttonParams = message.message.interactiveMessage.nativeFlowMessage.buttons[0].buttonParamsJson;
                                dynamic? JDetail = JsonConvert.DeserializeObject<object>(buttonParams);
                                msgOrder.Add("mata_uang", JDetail.currency);
                                msgOrder.Add("id_pesanan", JDetail.reference_id);
                                switch (message.message.interactiveMessage.nativeFlowMessage.buttons[0].name)
                                {
                                    // review_and_pay builds a full order summary in BodyHtml and
                                    // keeps BodyType Interactive. Amounts in the JSON are
                                    // value/offset pairs, so a value of 150000 with offset 100 is
                                    // stored as 1500.
                                    case "review_and_pay":
                                        var foto = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", message.message.interactiveMessage.header.jpegThumbnail ?? "", "", true);
                                        if (foto != "")
                                        {
                                            msgOrder.Add("foto", foto);
                                        }
                                        else
                                        {
                                            Dictionary<string, object?> placeholder = new();
                                            placeholder.Add("Filename", "https://assets.example/Inbox/img/image-not-found.jpg");
                                            placeholder.Add("OriginalName", "");
                                            placeholder.Add("FileSize", "");
                                            foto = JsonConvert.SerializeObject(placeholder);
                                            msgOrder.Add("foto", foto);
                                        }

                                        // The order node is taken as a JObject only so ContainsKey
                                        // can test for optional fields. Discount, shipping and tax
                                        // are each added only when their key exists, so consumers
                                        // must accept their absence.
                                        JObject Order = JDetail.order;
                                        #region "Get diskon"
                                        //Get diskon
                                        if (Order.ContainsKey("discount"))
                                        {
                                           double diskonV = JDetail.order.discount.value; 
                                           double diskonO = JDetail.order.discount.offset; 
                                            double diskon = diskonV / diskonO;

                                            msgOrder.Add("diskon", diskon);
                                        }
                                        #endregion

                                        #region "Get shipping"
                                        //Get shipping
                                        if (Order.ContainsKey("shipping"))
                                        {
                                            double shippingV = JDetail.order.shipping.value; 
                                            double shippingO = JDetail.order.shipping.offset; 
                                            double shipping = shippingV / shippingO;

                                            msgOrder.Add("ongkir", shipping);
                                        }
                                        #endregion

                                        #region "Get tax"
                                        //Get tax
                                        if (Order.ContainsKey("tax"))
                                        {
                                            double taxV = JDetail.order.tax.value;
                                            double taxO = JDetail.order.tax.offset;
                                            double tax = taxV / taxO;

                                            msgOrder.Add("pajak", tax);
                                        }
                                        #endregion

                                        #region "Get Item"
                                        List<Dictionary<string, object?>> ListProduk = new List<Dictionary<string, object?>>();
                                        string? nmProduk = null;
                                        int jmlProduk = 0;

                                        // The loop sums quantities and joins names. Items A
                                        // (quantity 2, value 500, offset 100) and B (quantity 1)
                                        // give nama_produk "A, B", jumlah_produk 3, and A's harga
                                        // 5. With no items, nama_produk stays null and
                                        // jumlah_produk 0.
                                        foreach (var order in JDetail.order.items)
                                        {
                                            int quantity = order.quantity; 
                                            jmlProduk += quantity;

                                            double hargaV = order.amount.value; 
                                            double HoffsetV = order.amount.offset;
                                            double harga = hargaV / HoffsetV;

                                            nmProduk = nmProduk == null ? order.name : nmProduk + ", " + order.name;

                                            Dictionary<string, object?> Produk = new Dictionary<string, object?>();
                                            Produk.Add("Nama", order.name);
                                            Produk.Add("Jumlah", order.quantity);
                                            Produk.Add("harga", harga);

                                            ListProduk.Add(Produk);
                                        }
                                        // The item list is serialized to a string first, so
                                        // "items" is JSON text nested inside the outer JSON and
                                        // must be parsed twice.
                                        msgOrder.Add("items", JsonConvert.SerializeObject(ListProduk));
                                        msgOrder.Add("nama_produk", nmProduk);
                                        msgOrder.Add("jumlah_produk", jmlProduk);
                                        msgOrder.Add("status_order", JDetail.order.status);
                                        #endregion

                                        #region "Get Total_amount"
                                        // The total is read from total_amount at the top level of
                                        // the button parameters, not from inside order, and uses
                                        // the same value/offset division.
                                        double amountV = JDetail.total_amount.value;
                                        double AoffsetV = JDetail.total_amount.offset;
                                        double amount = amountV / AoffsetV;

                                        msgOrder.Add("total_harga", amount);
                                        #endregion

                                        break;
                                    // review_order reports an order status as text. Underscores
                                    // become spaces, so "preparing_to_ship" becomes "preparing to
                                    // ship", and BodyType returns to Default so the status shows
                                    // as a message, while BodyHtml still gets the currency and
                                    // order id.
                                    case "review_order":
                                        var orderStatus = (string)JDetail.order.status;
                                        dynamic? OrderStatus;
                                        if (!orderStatus.Contains("_"))
                                        {
                                            OrderStatus = JDetail.order.status; 
                                        }
                                        else
                                        {
                                            OrderStatus = orderStatus.Replace("_", " ");
                                        }
                                        JDetail.order.status = OrderStatus;
                                        Detail.BodyType = (int)BodyType.Default;
                                        // The body is "Status: " plus the status, followed by a
                                        // newline and the interactive body text when present. For
                                        // example: "Status: shipped\nOn its way".
                                        Detail.Body = message.message.interactiveMessage.body == null ? "Status: " + JDetail.order.status : "Status: " + JDetail.order.status + "\n" + message.message.interactiveMessage.body.text;
                                        Log.Debug("From: " + message.id.Split('@')[0] + " - " + Detail.Body);
                                        // The checks run on the whole body, including the appended
                                        // text, and the first match wins. The Replace swaps only
                                        // the exact "Status: ..." prefix for a resource key, so
                                        // "Status: shipped\nOn its way" becomes
                                        // "Site.Inbox.StatusShipped\nOn its way". Text that
                                        // matches only in the appended part is left unchanged.
                                        if (Detail.Body.Contains("preparing to ship"))
                                        {
                                            Detail.Body = Detail.Body.Replace("Status: preparing to ship", "Site.Inbox.StatusPreparing");
                                        } else if (Detail.Body.Contains("payment requested")){
                                            Detail.Body = Detail.Body.Replace("Status: payment requested", "Site.Inbox.StatusPayRequest");
                                        } else if (Detail.Body.Contains("shipped")){
                                            Detail.Body = Detail.Body.Replace("Status: shipped", "Site.Inbox.StatusShipped");
                                        } else if (Detail.Body.Contains("delivered")){
                                            Detail.Body = Detail.Body.Replace("Status: delivered", "Site.Inbox.StatusDelivered");
                                        } else if (Detail.Body.Contains("canceled")){
                                            Detail.Body = Detail.Body.Replace("Status: canceled", "Site.Inbox.StatusCanceled");
                                        }
                                        break;
                                    // payment_status "captured" is shown as "paid". Body "Payment:
                                    // paid" then becomes "Site.Inbox.PaymentPaid". A status such
                                    // as "pending" maps to its own key, and any other status keeps
                                    // its "Payment: " text.
                                    case "payment_status":
                                        Detail.BodyType = (int)BodyType.Default;

                                        JDetail.payment_status = JDetail.payment_status == "captured" ? "paid" : JDetail.payment_status;
                                        Detail.Body = message.message.interactiveMessage.body == null ? "Payment: " + JDetail.payment_status : "Payment: " + JDetail.payment_status + "\n" + message.message.interactiveMessage.body.text;

                                        Log.Debug("From: " + message.id.Split('@')[0] + " - " + Detail.Body);
                                        if (Detail.Body.Contains("paid"))
                                        {
                                            Detail.Body = Detail.Body.Replace("Payment: paid", "Site.Inbox.PaymentPaid");
                                        } else if (Detail.Body.Contains("pending")){
                                            Detail.Body = Detail.Body.Replace("Payment: pending", "Site.Inbox.PaymentPending");
                                        }
                                        break;
                                    // A payment_method button stores the fixed resource key
                                    // "Site.Inbox.OrderConfirm" as a text body and logs the sender
                                    // id taken from message.id.
                                    case "payment_method":
                                        Detail.BodyType = (int)BodyType.Default;
                                        Detail.Body = "Site.Inbox.OrderConfirm";
                                        Log.Debug("From: " + message.id.Split('@')[0] + " - Order confirmed");
                                        break;
                                    // An unknown button name is only logged. BodyType stays
                                    // Interactive and BodyHtml holds only the currency and order
                                    // id.
                                    default:
                                        Log.Debug($"RabbitContact Step {Step}: Unexpected Interactive message name: {message.message.interactiveMessage.nativeFlowMessage.buttons[0].name}");
                                        break;
                                }
                                // Serialized for every interactive branch, including those that
                                // also set Detail.Body. The text branches therefore still carry
                                // the currency and order id in BodyHtml.
                                Data.BodyHtml = JsonConvert.SerializeObject(msgOrder);
                            }
                            break;
                        case "messageContextInfo":
                            // This case stores the poll data but keeps BodyType.Default, unlike the
                            // pollCreationMessageV3 case, which sets PollCreation.
                            if(message.message.pollCreationMessageV3 != null){
                                if (message.message.pollCreationMessageV3.contextInfo != null)
                                {
                                    if (message.message.pollCreationMessageV3.contextInfo.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.pollCreationMessageV3.contextInfo.StanzaId;
                                    }
                                }
                                Dictionary<string, object?> msgPoll = new Dictionary<string, object?>();
                                msgPoll.Add("poll_name", message.message.pollCreationMessageV3.name);
                                msgPoll.Add("poll_options", message.message.pollCreationMessageV3.options);
                                msgPoll.Add("poll_selectable_options_count", message.message.pollCreationMessageV3.selectableOptionsCount);
                                
                                Data.BodyHtml = JsonConvert.SerializeObject(msgPoll);
                            }
                            break;
                        case "pollCreationMessageV3":
                            // A poll stores its name, options and the number of selectable options
                            // as JSON in Data.BodyHtml, with BodyType PollCreation and no
                            // Detail.Body.
                            Detail.BodyType = (int)BodyType.PollCreation;
                            if(message.message.pollCreationMessageV3 != null){
                                if (message.message.pollCreationMessageV3.contextInfo != null)
                                {
                                    if (message.message.pollCreationMessageV3.contextInfo.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText += "[-|<=IdAlias=>|-]" + message.message.pollCreationMessageV3.contextInfo.StanzaId;
                                    }
                                }
                                Dictionary<string, object?> msgPoll = new Dictionary<string, object?>();
                                msgPoll.Add("poll_name", message.message.pollCreationMessageV3.name);
                                msgPoll.Add("poll_options", message.message.pollCreationMessageV3.options);
                                msgPoll.Add("poll_selectable_options_count", message.message.pollCreationMessageV3.selectableOptionsCount);
                                
                                Data.BodyHtml = JsonConvert.SerializeObject(msgPoll);
                            }
                            break;
                        // Unknown types are logged with message.messageType, not with tipeMsg, and
                        // the record is still published with BodyType Default and no body, so the
                        // message id and sender still reach the queue.
                        default:
                            Log.Debug($"RabbitContact Step {Step}: Unexpected message type: {message.messageType}");
                            break;
                    }

                    #endregion

                    // An empty JSON array as the attachment list. Media bodies are carried in
                    // Detail.Body and Data.BodyHtml instead.
                    Data.Attachment = "[]";

                    Data.DataExcel = null;
                    Data.DataLookupBy = null;
                    Data.ColumnExcel = "";

                    Step = 7;
                    //Detail
                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = "";
                    // Replies are marked with status 11 and all other incoming messages with 1.
                    // isReply is set only by the type cases above, so this must stay after the
                    // switch.
                    Detail.Status = isReply ? 11 : 1;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    Detail.ProcessBy = Account.Id;
                    // A marked AgentId has the "[-{=||=}-]" marker removed before it is stored:
                    // "12[-{=||=}-]" becomes "12". Unmarked values, including the default "0", are
                    // stored as they are. The assignment also updates the AgentId parameter, which
                    // is not read again.
                    Detail.Note = !AgentId.Contains("[-{=||=}-]") ? AgentId : AgentId = AgentId.Replace("[-{=||=}-]", "");

                    #region "Get Account (Contact)"
                    string toName = message.id.Split('@')[0];
                    Step = 8;
                    //Contact
                    Contact.Id = 0;
                    // Group messages with loaded group data are named after the group subject.
                    // Everything else is named by the id taken from message.id.
                    Contact.Name = grp.data != null ? grp.data.subject : toName;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;
                    #endregion

                    Step = 9;
                    // Each published message gets a fresh id from IdGenerator2. The tenant id and
                    // secret come from CurrentUser, so this must run in a context where
                    // CurrentUser is set.
                    rabbitMsg.Id = IdGenerator2.NextId();
                    rabbitMsg.TenantId = CurrentUser.TenantId;
                    rabbitMsg.Secret = CurrentUser.Secret;
                    rabbitMsg.Cmd = "Account";
                    rabbitMsg.Source = "Success";
                    // When the account was not found in _lstUser, the sender id falls back to
                    // message.token.
                    rabbitMsg.SenderId = rabbitMsg.SenderId != null ? rabbitMsg.SenderId : message.token;
                    rabbitMsg.ToId = toName;
                    rabbitMsg.ToName = grp.data != null ? grp.data.subject : null;
                    rabbitMsg.Data = Data;
                    rabbitMsg.Detail = Detail;
                    rabbitMsg.Contact = Contact;
                    rabbitMsg.Created = DateTime.Now.ToUniversalTime();
                }
                catch (Exception ex)
                {
                    // Clearing the gate discards the half-built rabbitMsg. Only the message text
                    // and the Step value are logged, not the stack trace.
                    LolosTryCatch = false;
                    Log.Error($"RabbitAccount step {Step}: {ex.Message}");
                }

                // Publishing goes through the default exchange, with the queue name as the routing
                // key. Its name must stay identical to the one declared when rabbitMqAgent was created.
                Step = 99;
                // The routing key repeats the queue expression used when the agent was created, so
                // both must change together. The body is the whole RabbitMsg as JSON, including
                // Data, Detail and Contact. Any exception from the publish reaches the outer catch
                // with Step 99.
                if (LolosTryCatch)
                    rabbitMqAgent.BasicPublish(exchange: "", Queue_Web + "-" + Cfg.Rabbit_Domain, replyTo: null, body: JsonConvert.SerializeObject(rabbitMsg));
            }
            catch(Exception ex)
            {
                // This catch covers agent creation and publishing. Errors while building the
                // record are handled by the inner catch and never reach here.
                Log.Error($"RabbitAccount step {Step}: {ex.Message}");
            }

        }
    }
}
