/*
 * Turns one incoming WhatsApp message into a single queue record and publishes it as JSON, and may
 * also hand a copy to the inbox bot. The caller passes the message and its type name. A switch on
 * that type fills two records from the message: Campaign (Data), which holds ids, reply links and
 * structured HTML payloads, and CampaignResult (Detail), which holds the body text or upload
 * result and the body type. Media types call DownloadMedia, and location, product and order types
 * call ApiHelper to upload images. The shared state read here is Account, clientAgent, _lstUser
 * and Bot, plus the settings on ChatM.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using ChatManagerShared;
using ChatManagerShared.Helpers;

namespace BrataVel
{
    public partial class Program
    {
        /// <summary>
        /// Builds and publishes the record for one message. Nothing is returned and exceptions do
        /// not escape: they are logged with the last Step reached. tipeMsg selects the switch
        /// branch, and the view-once unwrapping below can rewrite it. The message object itself is
        /// changed for view-once and document-with-caption messages, so the caller sees those
        /// changes afterwards.
        /// </summary>
        public async static Task RabbitContact(WhatsappMessage message, string tipeMsg)
        {
            // Progress marker, written into every error and debug log line. A logged "step 5"
            // error, for example, means the failure happened while the per-type switch was
            // running. The default branch of that switch also logs with Step equal to 5.
            int Step = 0;

            try
            {
                Step = 1;
                // x-message-ttl is the standard RabbitMQ queue argument for message time-to-live.
                // Its value comes from ChatM.RabbitExpired, so publishing and queue declaration
                // agree on the expiry.
                var queueargs = new Dictionary<string, object>();
                queueargs.Add("x-message-ttl", ChatM.RabbitExpired);

                // The agent is bound to the queue named Queue_Web + "-" + Rabbit_Domain.
                // BasicPublish at the end uses the same name, so both expressions must change
                // together. The agent is created before any parsing, so a failure here skips the
                // whole message and is logged as step 1.
                var rabbitMqAgent = new RabbitMQAgent(clientAgent, Account, ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, true, false, false, queueargs);
                Step = 2;
                // rabbitMsg wraps the other three records. Data and Detail are attached at the end
                // of the inner try, and Contact is attached after them. All four are created here
                // so that the bot hand-off and the publish further down can still read them if the
                // inner try fails.
                RabbitMsg rabbitMsg = new RabbitMsg();
                Campaign Data = new Campaign();
                CampaignResult Detail = new CampaignResult();
                CampaignContact Contact = new CampaignContact();

                bool isReply = false;
                // A message counts as a group message only when key.participant is set. That
                // member's id is later cut at '@' to give the author.
                bool isGroup = message.key.participant != null;
                Group grp = new Group();

                try
                {
                    Step = 3;

                    // Id 0 and Name null are the fixed values every message record starts with. No
                    // campaign is looked up here.
                    Data.Id = 0;
                    Data.Name = null;
                    Step = 4;
                    if (isGroup)
                    {
                        // The group record is requested as a JSON string using the account id and
                        // the chat id. A null string leaves grp as an empty Group, whose data
                        // stays null, so the later group renaming is skipped too.
                        var grpStr = await GetGrup(Account.Id.ToString(), message.id);

                        if (grpStr != null)
                        {
                            grp = JsonConvert.DeserializeObject<Group>(grpStr);

                            if (grp.data != null)
                            {
                                var grpDt = new Dictionary<string, object>();
                                // Only the part before '@' is kept. A participant such as
                                // "12345@host" is stored as Author "12345".
                                grpDt.Add("Author", message.key.participant.Split('@')[0]);
                                grpDt.Add("Desc", grp.data.desc);

                                // Desc becomes the prefix "grup", the "[-|<=GrupWA=>|-]" marker,
                                // and then a JSON object with Author and Desc. For example:
                                // grup[-|<=GrupWA=>|-]{"Author":"12345","Desc":"..."}. Non-group
                                // messages get a null Desc.
                                Data.Desc = "grup[-|<=GrupWA=>|-]" + JsonConvert.SerializeObject(grpDt);
                            }
                        }
                    }
                    else
                    {
                        Data.Desc = null;
                    }
                    Data.Status = 0;
                    // Start and End are the same moment, converted to UTC. The Created and Up
                    // stamps on Detail and rabbitMsg are taken the same way, a few moments later.
                    Data.Start = DateTime.Now.ToUniversalTime();
                    Data.End = DateTime.Now.ToUniversalTime();
                    Data.ChannelId = 1;
                    Data.ChannelNm = "WhatsApp";
                    Data.AccountIds = "0";
                    Data.ListIds = "0";
                    Data.Tags = "";
                    Data.Subject = "";
                    Data.ShortLink = 0;
                    Data.BodyType = 0;
                    // BodyText defaults to the message's own key id. Reply branches replace it
                    // with "<key id>[-|<=IdAlias=>|-]<quoted stanza id>". The edited branch puts
                    // the id of the edited message here instead.
                    Data.BodyText = message.key.id;
                    Data.BodyHtml = null;
                    Detail.Body = null;
                    Step = 5;

                    // A view-once wrapper holding a video or an image is unwrapped. The inner
                    // media is copied to message.message.videoMessage or
                    // message.message.imageMessage, and tipeMsg is renamed, so the normal image or
                    // video branch handles it. A wrapper with neither keeps its name and reaches
                    // the default branch. The renamed tipeMsg is also the value tested before the
                    // bot hand-off.
                    if (tipeMsg == "viewOnceMessageV2")
                    {
                        var viewOnceMsg = message.message.viewOnceMessageV2;
                        if (viewOnceMsg != null)
                        {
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

                    // Default is set first, and each branch that needs another kind overwrites it.
                    // Text, template and conversation messages, the poll branch under
                    // messageContextInfo, and unknown types keep Default.
                    Detail.BodyType = (int)BodyType.Default;
                    // Most branches follow the same pattern. If the typed sub-message has a
                    // contextInfo with a QuotedMessage, isReply is set and BodyText gets the
                    // IdAlias form. Then the branch fills Detail.Body, or Data.BodyHtml for
                    // structured kinds. isReply later decides Detail.Status.
                    switch (tipeMsg) {
                        case "extendedTextMessage":
                            var textMsg = message.message.extendedTextMessage;
                            if (textMsg != null)
                            {
                                var extMsg = textMsg.contextInfo;
                                if (extMsg != null)
                                {
                                    if (extMsg.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + extMsg.StanzaId;
                                    }
                                }

                                // Detail.Body takes the text whether or not the message is a
                                // reply. Only BodyText changes for replies.
                                Detail.Body = textMsg.text;
                            }
                            break;
                        case "editedMessage":
                            // update chat 
                            Detail.BodyType = (int)BodyType.EditedMessage;
                            var editedMessage = message.message.editedMessage;
                            if (editedMessage != null)
                            {
                                var ediMsg = editedMessage.message.protocolMessage.editedMessage;
                                // BodyText points at the id of the message being edited, taken
                                // from protocolMessage.key. The new text is picked in this order:
                                // plain conversation text, image caption, video caption, extended
                                // text. The first non-null one wins. If none match, Detail.Body
                                // stays null.
                                Data.BodyText = editedMessage.message.protocolMessage.key.id;
                                if (ediMsg.conversation != null)
                                {
                                    Detail.Body = ediMsg.conversation;
                                }
                                else if (ediMsg.imageMessage?.caption != null)
                                {
                                    Detail.Body = ediMsg.imageMessage?.caption;
                                }
                                else if (ediMsg.videoMessage?.caption != null)
                                {
                                    Detail.Body = ediMsg.videoMessage?.caption;
                                }
                                else if (ediMsg.extendedTextMessage != null)
                                {
                                    var extMsg = ediMsg.extendedTextMessage.contextInfo;
                                    if (extMsg != null)
                                    {
                                        if (extMsg.QuotedMessage != null)
                                        {
                                            isReply = true;
                                            Data.BodyText = editedMessage.message.protocolMessage.key.id + "[-|<=IdAlias=>|-]" + ediMsg.extendedTextMessage.contextInfo.StanzaId;
                                        }
                                    }

                                    Detail.Body = ediMsg.extendedTextMessage.text;
                                }
                            }
                            break;
                        case "templateMessage":
                            var templateMessage = message.message.templateMessage;
                            if (templateMessage != null)
                            {
                                if (templateMessage.hydratedTemplate != null)
                                {
                                    // Body starts as "" only when hydratedTemplate exists. Each
                                    // part that is present is appended, with title and content
                                    // each followed by a blank line. For example, title "T" with
                                    // content "C" and no footer gives "T\n\nC\n\n". A template
                                    // without hydratedTemplate leaves Body null.
                                    Detail.Body = "";
                                    if (templateMessage.hydratedTemplate.hydratedTitleText != null)
                                    {
                                        Detail.Body += templateMessage.hydratedTemplate.hydratedTitleText + "\n\n";
                                    }
                                    if (templateMessage.hydratedTemplate.hydratedContentText != null)
                                    {
                                        Detail.Body += templateMessage.hydratedTemplate.hydratedContentText + "\n\n";
                                    }
                                    if (templateMessage.hydratedTemplate.hydratedFooterText != null)
                                    {
                                        Detail.Body += templateMessage.hydratedTemplate.hydratedFooterText;
                                    }
                                }
                            }
                            break;
                        case "conversation":
                            Detail.Body = message.message.conversation;
                            break;
                        case "imageMessage":
                            Detail.BodyType = (int)BodyType.Image;
                            // The caption goes to Data.Body. Detail.Body is kept for the upload
                            // result that DownloadMedia returns, or for the placeholder JSON.
                            Data.Body = message.message?.imageMessage?.caption;
                            var imgMsg = message.message?.imageMessage;
                            if (imgMsg != null)
                            {
                                var imgExt = imgMsg.contextInfo;
                                if (imgExt != null)
                                {
                                    if (imgExt.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + imgMsg.contextInfo.StanzaId;
                                    }
                                }
                            }

                            // DownloadMedia returns the uploaded-file result, a string containing
                            // the "[-|<=obsalin=>|-]" marker followed by a message, or null.
                            var base64Image = await DownloadMedia(message);
                            if (base64Image != null)
                            {
                                // When the marker is present, only the text after it is examined.
                                // The storage-limit text switches the record to LimitStorage with no
                                // body. Any other text after the marker leaves Detail.Body as it
                                // was.
                                if (base64Image.Contains("[-|<=obsalin=>|-]"))
                                {
                                    base64Image = base64Image.Split("[-|<=obsalin=>|-]")[1];
                                    if (base64Image == "Your storage reached limit. Upgrade your storage limit to upload new Files")
                                    {
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                }
                                else
                                {
                                    Detail.Body = base64Image;
                                }
                            }
                            else
                            {
                                // When DownloadMedia returns null, Body gets a JSON object with
                                // Filename, OriginalName and FileSize keys that points at a
                                // not-found image. That way the stored body keeps the same key
                                // shape that an uploaded file's body would have.
                                var placeholder = new Dictionary<string, object>();
                                placeholder.Add("Filename", "https://media.example/Inbox/img/image-not-found.jpg");
                                placeholder.Add("OriginalName", "File Not Support");
                                placeholder.Add("FileSize", "0 KB");

                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        case "videoMessage":
                            Detail.BodyType = (int)BodyType.Video;
                            Data.Body = message.message?.videoMessage?.caption;

                            var vidMsg = message.message?.videoMessage;
                            if (vidMsg != null)
                            {
                                var vidExt = vidMsg.contextInfo;
                                if (vidExt != null)
                                {
                                    if (vidExt.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + vidMsg.contextInfo.StanzaId;
                                    }
                                }
                            }

                            // Video follows the image flow exactly: caption to Data.Body, the
                            // upload result or placeholder to Detail.Body, and LimitStorage when
                            // the storage-limit text follows the marker.
                            var base64Video = await DownloadMedia(message);
                            if (base64Video != null)
                            {
                                if (base64Video.Contains("[-|<=obsalin=>|-]"))
                                {
                                    base64Video = base64Video.Split("[-|<=obsalin=>|-]")[1];
                                    if (base64Video == "Your storage reached limit. Upgrade your storage limit to upload new Files")
                                    {
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                }
                                else
                                {
                                    Detail.Body = base64Video;
                                }
                            }
                            else
                            {
                                var placeholder = new Dictionary<string, object>();
                                placeholder.Add("Filename", "https://media.example/Inbox/img/image-not-found.jpg");
                                placeholder.Add("OriginalName", "File Not Support");
                                placeholder.Add("FileSize", "0 KB");

                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        case "documentMessage":
                            Detail.BodyType = (int)BodyType.Document;

                            var docMsg = message.message.documentMessage;
                            // documentMessage is dereferenced here without a null check. If it is
                            // missing, the exception is caught by the inner handler with Step 5.
                            var docExt = docMsg.contextInfo;
                            if (docExt != null)
                            {
                                if (docExt.QuotedMessage != null)
                                {
                                    isReply = true;
                                    Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + docMsg.contextInfo.StanzaId;
                                }
                            }

                            var base64Document = await DownloadMedia(message);
                            if (base64Document != null)
                            {
                                if (base64Document.Contains("[-|<=obsalin=>|-]"))
                                {
                                    base64Document = base64Document.Split("[-|<=obsalin=>|-]")[1];
                                    if (base64Document == "Your storage reached limit. Upgrade your storage limit to upload new Files")
                                    {
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                }
                                else
                                {
                                    // The upload result is parsed as JSON, and its OriginalName is
                                    // overwritten with the document's fileName before it is
                                    // written back. For example, a result whose OriginalName is
                                    // the stored name ends up with the sender's file name instead.
                                    // A result that parses to null leaves Body unset.
                                    var dt = JsonConvert.DeserializeObject<dynamic>(base64Document);

                                    if (dt != null)
                                    { 
                                        dt.OriginalName = message.message.documentMessage.fileName;
                                        Detail.Body = JsonConvert.SerializeObject(dt);
                                    }
                                }
                            }
                            else
                            {
                                var placeholder = new Dictionary<string, object>();
                                placeholder.Add("Filename", "https://media.example/Inbox/img/image-not-found.jpg");
                                placeholder.Add("OriginalName", "File Not Support");
                                placeholder.Add("FileSize", "0 KB");

                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        case "documentWithCaptionMessage":
                            Detail.BodyType = (int)BodyType.Document;

                            // The quoted-message check reads the nested document inside
                            // documentWithCaptionMessage, because the top-level documentMessage is
                            // not filled in yet at this point.
                            var docWithCaptionExt = message.message.documentWithCaptionMessage.message.documentMessage.contextInfo;
                            if (docWithCaptionExt != null)
                            {
                                if (docWithCaptionExt.QuotedMessage != null)
                                {
                                    isReply = true;
                                    Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + docWithCaptionExt.StanzaId;
                                }
                            }

                            // The nested document is moved to message.message.documentMessage, and
                            // the nested copy is then cleared. DownloadMedia receives the whole
                            // message after this move, and fileName is read from the top-level
                            // field further down, so the move must stay before both.
                            message.message.documentMessage = message.message.documentWithCaptionMessage.message.documentMessage;

                            message.message.documentWithCaptionMessage.message.documentMessage = null;

                            var base64DocumentCaption = await DownloadMedia(message);
                            if (base64DocumentCaption != null)
                            {
                                if (base64DocumentCaption.Contains("[-|<=obsalin=>|-]"))
                                {
                                    base64DocumentCaption = base64DocumentCaption.Split("[-|<=obsalin=>|-]")[1];
                                    if (base64DocumentCaption == "Your storage reached limit. Upgrade your storage limit to upload new Files")
                                    {
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                }
                                else
                                {
                                    var dt = JsonConvert.DeserializeObject<dynamic>(base64DocumentCaption);
                                    if (dt != null)
                                    {
                                        dt.OriginalName = message.message.documentMessage.fileName;
                                        Detail.Body = JsonConvert.SerializeObject(dt);
                                    }
                                }
                            }
                            else
                            {
                                var placeholder = new Dictionary<string, object>();
                                placeholder.Add("Filename", "https://media.example/Inbox/img/image-not-found.jpg");
                                placeholder.Add("OriginalName", "File Not Support");
                                placeholder.Add("FileSize", "0 KB");

                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        case "stickerMessage":
                            Detail.BodyType = (int)BodyType.Sticker;
                            var stkMsg = message.message.stickerMessage;
                            // Stickers follow the document quote check and the image upload
                            // handling: the marker, the storage-limit text and null are treated
                            // the same way.
                            var stkExt = stkMsg.contextInfo;
                            if (stkExt != null)
                            {
                                if (stkExt.QuotedMessage != null)
                                {
                                    isReply = true;
                                    Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + stkMsg.contextInfo.StanzaId;
                                }
                            }

                            var base64Sticker = await DownloadMedia(message);
                            if (base64Sticker != null)
                            {
                                if (base64Sticker.Contains("[-|<=obsalin=>|-]"))
                                {
                                    base64Sticker = base64Sticker.Split("[-|<=obsalin=>|-]")[1];
                                    if (base64Sticker == "Your storage reached limit. Upgrade your storage limit to upload new Files")
                                    {
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                }
                                else
                                {
                                    Detail.Body = base64Sticker;
                                }
                            }
                            else
                            {
                                // This placeholder uses its own sticker image and leaves
                                // OriginalName and FileSize empty, unlike the other media
                                // placeholders.
                                var placeholder = new Dictionary<string, object>();
                                placeholder.Add("Filename", "https://media.example/Inbox/img/sticker-not-support.png");
                                placeholder.Add("OriginalName", "");
                                placeholder.Add("FileSize", "");

                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        case "contactMessage":
                            Detail.BodyType = (int)BodyType.Contact;
                            var conMsg = message.message.contactMessage;
                            if (conMsg != null)
                            {
                                var cmExt = conMsg.contextInfo;
                                if (cmExt != null)
                                {
                                    if (cmExt.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + conMsg.contextInfo.StanzaId;
                                    }
                                }

                                // The raw vCard is stored in Data.BodyHtml, and Detail.Body stays
                                // null. For the bot hand-off, that means BodyHtml is sent instead.
                                Data.BodyHtml = conMsg.vcard;
                            }
                            break;
                        case "contactsArrayMessage":
                            Detail.BodyType = (int)BodyType.ContactsArray;
                            var contArMsg = message.message.contactsArrayMessage;
                            if (contArMsg != null)
                            {
                                var caExt = contArMsg.contextInfo;
                                if (caExt != null)
                                {
                                    if (caExt.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + contArMsg.contextInfo.StanzaId;
                                    }
                                }

                                // BodyHtml is the JSON array of every vCard, then the
                                // "[-<=|[]|=>-]" marker, then the first contact's display name.
                                // Join over a one-element array returns just that name, so three
                                // contacts give ["v1","v2","v3"][-<=|[]|=>-] followed by the first
                                // name. An empty contacts list throws at index 0, and the
                                // exception goes to the inner handler.
                                var vcards = contArMsg.contacts.Select(c => c.vcard);
                                Data.BodyHtml = JsonConvert.SerializeObject(vcards) + "[-<=|[]|=>-]" + String.Join(",", new string[] { contArMsg.contacts[0].displayName });
                            }
                            break;
                        case "audioMessage":
                            Detail.BodyType = (int)BodyType.Audio;

                            // Audio follows the same flow as stickers: no null check on
                            // audioMessage, the same marker handling and the generic placeholder.
                            var audMsg = message.message.audioMessage;
                            var audExt = audMsg.contextInfo;
                            if (audExt != null)
                            {
                                if (audExt.QuotedMessage != null)
                                {
                                    isReply = true;
                                    Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + audMsg.contextInfo.StanzaId;
                                }
                            }

                            var base64Audio = await DownloadMedia(message);
                            if (base64Audio != null)
                            {
                                if (base64Audio.Contains("[-|<=obsalin=>|-]"))
                                {
                                    base64Audio = base64Audio.Split("[-|<=obsalin=>|-]")[1];
                                    if (base64Audio == "Your storage reached limit. Upgrade your storage limit to upload new Files")
                                    {
                                        Detail.Body = null;
                                        Detail.BodyType = (int)BodyType.LimitStorage;
                                    }
                                }
                                else
                                {
                                    Detail.Body = base64Audio;
                                }
                            }
                            else
                            {
                                var placeholder = new Dictionary<string, object>();
                                placeholder.Add("Filename", "https://media.example/Inbox/img/image-not-found.jpg");
                                placeholder.Add("OriginalName", "File Not Support");
                                placeholder.Add("FileSize", "0 KB");

                                Detail.Body = JsonConvert.SerializeObject(placeholder);
                            }
                            break;
                        case "locationMessage":
                            Detail.BodyType = (int)BodyType.Location;
                            var locMsg = message.message.locationMessage;
                            if (locMsg != null)
                            {
                                var locExt = locMsg.contextInfo;
                                if (locExt != null)
                                {
                                    if (locExt.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + locMsg.contextInfo.StanzaId;
                                    }
                                }

                                // Coordinates are stored as they arrive, under "lat" and "lng".
                                // The structure is serialized into Data.BodyHtml, not into
                                // Detail.Body.
                                var MsgLokasi = new Dictionary<string, dynamic>();
                                MsgLokasi.Add("lat", locMsg.degreesLatitude);
                                MsgLokasi.Add("lng", locMsg.degreesLongitude);
                                // Only the address is stored under "loc", or "" when there is none.
                                MsgLokasi.Add("loc", locMsg.address != null ? locMsg.address : "");

                                if (locMsg.jpegThumbnail != null)
                                {
                                    // The JPEG thumbnail is uploaded with the message key id, and
                                    // whatever string the upload returns is stored under "file".
                                    // Without a thumbnail, "file" is null, so the key is always
                                    // present.
                                    var urlImage = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", locMsg.jpegThumbnail, message.key.id, true);
                                    MsgLokasi.Add("file", urlImage);
                                }
                                else
                                {
                                    MsgLokasi.Add("file", null);
                                }
                                Data.BodyHtml = JsonConvert.SerializeObject(MsgLokasi);
                            }
                            break;
                        case "productMessage":
                            Detail.BodyType = (int)BodyType.Product;
                            var pdkMsg = message.message.productMessage;
                            if (pdkMsg != null)
                            {
                                var pdkExt = pdkMsg.contextInfo;
                                if (pdkExt != null)
                                {
                                    if (pdkExt.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + pdkMsg.contextInfo.StanzaId;
                                    }
                                }

                                var pesanProduk = new ChatM.Produk();
                                // The thumbnail is uploaded with its own mimetype, and the
                                // returned string is parsed as JSON for its Filename. A thumbnail
                                // that is not valid Base64 makes Convert.FromBase64String throw
                                // FormatException, and the inner handler catches it.
                                var mimeType = pdkMsg.product.productImage.mimetype;
                                var base64String = pdkMsg.product.productImage.jpegThumbnail;
                                byte[] imageBytes = Convert.FromBase64String(base64String);
                                var urlImage = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", mimeType, base64String, "", true);
               
                                var uploadResult = JsonConvert.DeserializeObject<dynamic>(urlImage);

                                // The price arrives as a string scaled by 1000. "25000000" parses
                                // to 25000000, and dividing by 1000 gives 25000, which is stored
                                // as the string "25000". A non-numeric string throws on Parse.
                                double harga = double.Parse(pdkMsg.product.priceAmount1000);
                                harga /= 1000;

                                // Image is BaseUrl + "upload/" + the uploaded Filename. Url and
                                // Stock are left null, and a missing description becomes "-".
                                pesanProduk = new ChatM.Produk
                                {
                                    Id = pdkMsg.product.productId,
                                    Name = pdkMsg.product.title,
                                    Image = String.Format("{0}upload/{1}", ChatM.Cfg.BaseUrl, uploadResult.Filename),
                                    Url = null,
                                    Price = harga.ToString(),
                                    Stock = null,
                                    Notes = pdkMsg.product.description != null ? pdkMsg.product.description : "-",
                                };

                                Data.BodyHtml = JsonConvert.SerializeObject(pesanProduk);
                            }
                            break;

                        case "orderMessage":
                            Detail.BodyType = (int)BodyType.Order;

                            var ordMsg = message.message.orderMessage;
                            if (ordMsg != null)
                            {
                                var ordExt = ordMsg.contextInfo;
                                if (ordExt != null)
                                {
                                    if (ordExt.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + ordMsg.contextInfo.StanzaId;
                                    }
                                }

                                var msgOrder = new Dictionary<string, dynamic>();

                                // A missing thumbnail is sent to the upload as "". An empty upload
                                // result is replaced with the serialized placeholder, so "foto"
                                // holds a string either way: the upload result or the placeholder
                                // JSON.
                                var ft = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", ordMsg.thumbnail ?? "", "", true); //image order, ada type image doang
                                if (ft != "")
                                {
                                    msgOrder.Add("foto", ft);
                                }
                                else
                                {
                                    var placeholder = new Dictionary<string, object>();
                                    placeholder.Add("Filename", "https://media.example/Inbox/img/image-not-found.jpg");
                                    placeholder.Add("OriginalName", "");
                                    placeholder.Add("FileSize", "");

                                    ft = JsonConvert.SerializeObject(placeholder);

                                    msgOrder.Add("foto", ft);
                                }

                                // The total is scaled by 1000 in the same way as the product
                                // price, so "1500000" becomes 1500. It is stored under "harga" as
                                // a number, next to the currency code, item count and title.
                                double harga = double.Parse(ordMsg.totalAmount1000);
                                harga /= 1000;

                                msgOrder.Add("harga", harga);
                                msgOrder.Add("uang", ordMsg.totalCurrencyCode);
                                msgOrder.Add("jumlah", ordMsg.itemCount);
                                msgOrder.Add("nama", ordMsg.orderTitle);

                                Data.BodyHtml = JsonConvert.SerializeObject(msgOrder);
                            }
                            break;

                        case "interactiveMessage":
                            Detail.BodyType = (int)BodyType.Interactive;
                            var interMsg = message.message.interactiveMessage;
                            if (interMsg != null)
                            {
                                var interExt = interMsg.contextInfo;
                                if (interExt != null)
                                {
                                    if (interExt.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + interMsg.contextInfo.StanzaId;
                                    }
                                }

                                var msgOrder = new Dictionary<string, dynamic>();

                                // Only the first native-flow button is read. Its buttonParamsJson
                                // drives everything that follows, and an empty button list throws
                                // here.
                                string buttonParams = interMsg.nativeFlowMessage.buttons[0].buttonParamsJson;

                                dynamic JDetail = JsonConvert.DeserializeObject<dynamic>(buttonParams);

                                // These two keys are added for every button name, so even the
                                // status-only branches below publish a BodyHtml that contains
                                // them.
                                msgOrder.Add("mata_uang", JDetail.currency);
                                msgOrder.Add("id_pesanan", JDetail.reference_id);

                                // The button name picks the branch. Only review_and_pay keeps
                                // BodyType Interactive. The other known names switch back to
                                // Default and write a text body.
                                switch (message.message.interactiveMessage.nativeFlowMessage.buttons[0].name)
                                {
                                    case "review_and_pay":
                                        var ft = await new ApiHelper().Base64ToMyObsalinFileAsync("Inbox/UploadFile/ConvertBase64ToFile", "image/jpeg", interMsg.header.jpegThumbnail ?? "", "", true); //image order, ada type image doang
                                        if (ft != "")
                                        {
                                            msgOrder.Add("foto", ft);
                                        }
                                        else
                                        {
                                            var placeholder = new Dictionary<string, object>();
                                            placeholder.Add("Filename", "https://media.example/Inbox/img/image-not-found.jpg");
                                            placeholder.Add("OriginalName", "");
                                            placeholder.Add("FileSize", "");

                                            ft = JsonConvert.SerializeObject(placeholder);

                                            msgOrder.Add("foto", ft);
                                        }

                                        // Discount, shipping and tax are each optional and stored
                                        // as value divided by offset. For example, a discount
                                        // value of 500 with offset 100 gives 5 under "diskon". A
                                        // key that is absent is left out of msgOrder entirely.
                                        JObject Order = JDetail.order;
                                        if (Order.ContainsKey("discount"))
                                        {
                                            double diskonV = JDetail.order.discount.value;
                                            double offsetV = JDetail.order.discount.offset;
                                            double diskon = diskonV / offsetV;
                                            msgOrder.Add("diskon", diskon);

                                        }
                                        if (Order.ContainsKey("shipping"))
                                        {
                                            double shippingV = JDetail.order.shipping.value;
                                            double offsetV = JDetail.order.shipping.offset;
                                            double shipping = shippingV / offsetV;
                                            msgOrder.Add("ongkir", shipping);
                                        }
                                        if (Order.ContainsKey("tax"))
                                        {
                                            double taxV = JDetail.order.tax.value;
                                            double offsetV = JDetail.order.tax.offset;
                                            double tax = taxV / offsetV;
                                            msgOrder.Add("pajak", tax);
                                        }



                                        var ListProduk = new List<Dictionary<string, dynamic>>();
                                        string nmProduk = null;
                                        int jmlProduk = 0;
                                        // For each item, the quantity is added to jmlProduk and a
                                        // row with name, quantity and unit amount (value/offset)
                                        // is added. Names are joined with ", ". Items {A, qty 2}
                                        // and {B, qty 3} give nama_produk "A, B" and jumlah_produk
                                        // 5. The rows go in as one JSON string under "items".
                                        foreach (var item in JDetail.order.items)
                                        {
                                            int quantity = item.quantity;
                                            jmlProduk = jmlProduk + quantity;

                                            double hargaV = item.amount.value;
                                            double HoffsetV = item.amount.offset;
                                            double harga = hargaV / HoffsetV;
                                            nmProduk = nmProduk == null ? item.name : nmProduk + ", " + item.name;


                                            var Produk = new Dictionary<string, dynamic>();

                                            Produk.Add("Nama", item.name);
                                            Produk.Add("Jumlah", item.quantity);
                                            Produk.Add("harga", harga);
                                            ListProduk.Add(Produk);
                                        }

                                        msgOrder.Add("items", JsonConvert.SerializeObject(ListProduk));
                                        msgOrder.Add("nama_produk", nmProduk);
                                        msgOrder.Add("jumlah_produk", jmlProduk);

                                        msgOrder.Add("status_order", JDetail.order.status);

                                        // The grand total also uses value divided by offset. Value
                                        // 150000 with offset 100 gives 1500 under "total_harga".
                                        double amountV = JDetail.total_amount.value;
                                        double AoffsetV = JDetail.total_amount.offset;
                                        double amount= amountV / AoffsetV;

                                        msgOrder.Add("total_harga", amount);

                                        break;
                                    case "review_order":
                                        // Underscores in the status become spaces, so
                                        // "preparing_to_ship" becomes "preparing to ship". The
                                        // rewritten status is written back into JDetail before it
                                        // is used to build the body.
                                        string orderStatus = JDetail.order.status;
                                        JDetail.order.status = orderStatus.Contains("_") ? orderStatus.Replace("_", " ") : JDetail.order.status;

                                        Detail.BodyType = (int)BodyType.Default;

                                        Detail.Body = message.message.interactiveMessage.body != null ? "Status: " + JDetail.order.status + "\n" + message.message.interactiveMessage.body.text : "Status: " + JDetail.order.status;

                                        Log.Debug("From: " + message.id.Split('@')[0] + " - " + Detail.Body);

                                        // The phrases are checked in order and only the first
                                        // match is replaced, with a resource key. For example,
                                        // "Status: preparing to ship\nhello" becomes
                                        // "Site.Inbox.StatusPreparing\nhello". The checks search
                                        // the whole body, including any appended body text.
                                        if (Detail.Body.Contains("preparing to ship"))
                                        {
                                            Detail.Body = Detail.Body.Replace("Status: preparing to ship", "Site.Inbox.StatusPreparing");
                                        }
                                        else if (Detail.Body.Contains("payment requested"))
                                        {
                                            Detail.Body = Detail.Body.Replace("Status: payment requested", "Site.Inbox.StatusPayRequest");
                                        }
                                        else if (Detail.Body.Contains("shipped"))
                                        {
                                            Detail.Body = Detail.Body.Replace("Status: shipped", "Site.Inbox.StatusShipped");
                                        }
                                        else if (Detail.Body.Contains("delivered"))
                                        {
                                            Detail.Body = Detail.Body.Replace("Status: delivered", "Site.Inbox.StatusDelivered");
                                        }
                                        else if (Detail.Body.Contains("canceled"))
                                        {
                                            Detail.Body = Detail.Body.Replace("Status: canceled", "Site.Inbox.StatusCanceled");
                                        }
                                        break;
                                    case "payment_status":
                                        Detail.BodyType = (int)BodyType.Default;

                                        // The status "captured" is shown as "paid", so "Payment:
                                        // captured" becomes "Payment: paid" and then
                                        // "Site.Inbox.PaymentPaid". "paid" is tested before
                                        // "pending", and only the first match is replaced.
                                        JDetail.payment_status = JDetail.payment_status == "captured" ? "paid" : JDetail.payment_status;

                                        Detail.Body = message.message.interactiveMessage.body != null ? "Payment: " + JDetail.payment_status + "\n" + message.message.interactiveMessage.body.text : "Payment: " + JDetail.payment_status;
                                        Log.Debug("From: " + message.id.Split('@')[0] + " - " + Detail.Body);
                                        if (Detail.Body.Contains("paid"))
                                        {
                                            Detail.Body = Detail.Body.Replace("Payment: paid", "Site.Inbox.PaymentPaid");
                                        }
                                        else if (Detail.Body.Contains("pending"))
                                        {
                                            Detail.Body = Detail.Body.Replace("Payment: pending", "Site.Inbox.PaymentPending");
                                        }
                                        break;
                                    case "payment_method":
                                        Detail.BodyType = (int)BodyType.Default;

                                        // The body is just the confirmation resource key. Nothing
                                        // from the button parameters goes into the text.
                                        Detail.Body = "Site.Inbox.OrderConfirm";
                                        Log.Debug("From: " + message.id.Split('@')[0] + " - Order confirmed");
                                        break;
                                    default:
                                        Log.Debug($"RabbitContact Step {Step}: Unexpected Interactive message name: {message.message.interactiveMessage.nativeFlowMessage.buttons[0].name}");
                                        break;
                                }

                                // BodyHtml gets msgOrder for every button name. For the text-only
                                // branches it holds only the currency and reference id.
                                Data.BodyHtml = JsonConvert.SerializeObject(msgOrder);
                            }
                            break;

                        case "messageContextInfo":
                            // This case reads the poll payload but keeps BodyType.Default. Only
                            // "pollCreationMessageV3" marks a record as a poll.
                            var pollMsg = message.message.pollCreationMessageV3;
                            if (pollMsg != null)
                            {
                                var pollExt = pollMsg.contextInfo;
                                if (pollExt != null)
                                {
                                    if (pollExt.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + pollMsg.contextInfo.StanzaId;
                                    }
                                }

                                // These are the same three poll keys that the
                                // pollCreationMessageV3 branch writes, so consumers can read
                                // BodyHtml the same way in both cases.
                                var msgPoll = new Dictionary<string, dynamic>();


                                msgPoll.Add("poll_name", pollMsg.name);
                                msgPoll.Add("poll_options", pollMsg.options);
                                msgPoll.Add("poll_selectable_options_count", pollMsg.selectableOptionsCount);
                                Data.BodyHtml = JsonConvert.SerializeObject(msgPoll);
                            }
                            break;
                        case "pollCreationMessageV3":
                            // This is the only branch that marks the record as PollCreation.
                            Detail.BodyType = (int)BodyType.PollCreation;

                            var pollCreationMsg = message.message.pollCreationMessageV3;
                            if (pollCreationMsg != null)
                            {
                                var pollCreationExt = pollCreationMsg.contextInfo;
                                if (pollCreationExt != null)
                                {
                                    if (pollCreationExt.QuotedMessage != null)
                                    {
                                        isReply = true;
                                        Data.BodyText = message.key.id + "[-|<=IdAlias=>|-]" + pollCreationMsg.contextInfo.StanzaId;
                                    }
                                }

                                var msgPoll = new Dictionary<string, dynamic>();


                                msgPoll.Add("poll_name", pollCreationMsg.name);
                                msgPoll.Add("poll_options", pollCreationMsg.options);
                                msgPoll.Add("poll_selectable_options_count", pollCreationMsg.selectableOptionsCount);

                                Data.BodyHtml = JsonConvert.SerializeObject(msgPoll);
                            }
                            break;
                        default:
                            // The record is still built and published with the defaults, a null
                            // Detail.Body and BodyType Default. Only this debug line shows the
                            // type that was not recognized.
                            Log.Debug($"RabbitContact Step {Step}: Unexpected message type: {message.messageType}");
                            break;
                    }


                    // These fixed values are filled in for every message type after the switch.
                    Data.Attachment = "[]";
                    Data.DataExcel = null; // bisa null;
                    Data.DataLookupBy = null; // bisa null;
                    Data.ColumnExcel = "";
                    Step = 6;

                    Detail.Id = 0;
                    Detail.CampaignId = 0;
                    Detail.ContactId = 0;
                    Detail.Subject = "";
                    // Replies are stored with status 11 and all other messages with 1, so isReply
                    // from any branch above ends up here.
                    Detail.Status = isReply ? 11 : 1;
                    Detail.Tags = "";
                    Detail.IsRead = 0;
                    Detail.ReadDate = null;
                    Detail.Created = DateTime.Now.ToUniversalTime();
                    Detail.Sent = null;
                    Detail.Up = DateTime.Now.ToUniversalTime();
                    // The receiving account's id is recorded as the processor of the message.
                    Detail.ProcessBy = Account.Id;
                    Detail.Note = "0";
                    Step = 7;

                    Contact.Id = 0;
                    // The contact carries only the sender's push name. Phone and the other
                    // identifiers are left null, and a group subject replaces the name further
                    // down.
                    Contact.Name = message.pushName;
                    Contact.Phone = null;
                    Contact.Email = null;
                    Contact.ExtId = null;
                    Contact.Username = null;
                    Contact.AccesHash = null;
                    Step = 8;


                    // Each published record gets a new id from IdGenerator2. Tenant and secret
                    // come from ChatM.CurrentUser. The command is "Contact" and the source is
                    // "InboxCRM".
                    rabbitMsg.Id = IdGenerator2.NextId();
                    rabbitMsg.TenantId = ChatM.CurrentUser.TenantId;
                    rabbitMsg.Secret = ChatM.CurrentUser.Secret;
                    rabbitMsg.Cmd = "Contact";
                    rabbitMsg.Source = "InboxCRM";
                    // The chat id is cut at '@', so "12345@host" gives SenderId "12345". For group
                    // messages this is the group chat's id, not the participant's.
                    rabbitMsg.SenderId = message.id.Split('@')[0]; // contact ID
                    rabbitMsg.SenderName = message.pushName;
                    // ToId is the recipient key hash when device-list metadata is present, and
                    // message.token otherwise. The lookup just below can overwrite it.
                    rabbitMsg.ToId = message.message.messageContextInfo?.deviceListMetadata != null ? message.message.messageContextInfo.deviceListMetadata.recipientKeyHash : message.token; //token order
                    rabbitMsg.ToName = "";
                    rabbitMsg.Data = Data;
                    rabbitMsg.Detail = Detail;

                    // When _lstUser holds an entry for this account, ToId becomes that user's id
                    // up to the first ':' and ToName becomes the user's name. For example,
                    // "12345:7@host" gives "12345".
                    bool isExist = _lstUser.ContainsKey(Account.Id.ToString());
                    if (isExist)
                    {
                        rabbitMsg.ToId = _lstUser[Account.Id.ToString()].user.id.Split(':')[0];
                        rabbitMsg.ToName = _lstUser[Account.Id.ToString()].user.name;
                    }

                    // A group message that has group data is shown under the group subject, both
                    // as SenderName and as Contact.Name. The participant's name is not used here.
                    if (isGroup)
                    {
                        if (grp.data != null)
                        {
                            rabbitMsg.SenderName = grp.data.subject;
                            Contact.Name = grp.data.subject;
                        }
                    }

                    rabbitMsg.Created = DateTime.Now.ToUniversalTime();
                    rabbitMsg.Contact = Contact;
                }
                catch (Exception ex)
                {
                    // An error in the parsing above is only logged. Execution continues to the bot
                    // hand-off and the publish, which use whatever fields were set before the
                    // failure.
                    Serilog.Log.Error($"RabbitContact step {Step}: {ex.Message}");
                }
                Step = 9;

                // The bot gets the message only if a bot exists, the account has BotActive set to
                // 1, the chat is not a group and the type is not an edit. The text sent is
                // Detail.Body when it is non-empty, otherwise Data.BodyHtml.
                if (Bot != null && Account.BotActive == 1 && !isGroup && tipeMsg != "editedMessage")
                {
                    Inbox.AddMessage(rabbitMsg.SenderId, rabbitMsg.SenderName, Detail.Body != null && Detail.Body != "" ? Detail.Body : Data.BodyHtml, "text");
                }
                Step = 10;

                // The record is serialized whole and published to the same queue name the agent
                // was created with. An exception while building the agent or publishing goes to
                // the outer handler.
                rabbitMqAgent.BasicPublish("", ChatM.Queue_Web + "-" + ChatM.Cfg.Rabbit_Domain, null, JsonConvert.SerializeObject(rabbitMsg));

            }
            catch (Exception ex)
            {
                // This catch stops any failure, including one while publishing, from reaching the
                // caller. The message is then dropped and only this log line remains.
                Serilog.Log.Error($"RabbitContact step {Step}: {ex.Message}");
            }

        }

    }
}
