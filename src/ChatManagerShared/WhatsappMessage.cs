/*
 * Shapes into which Newtonsoft reads the gateway's socket.io events: OnGatewayFrame turns a
 * "message" event into WhatsappMessage and a "connection" event into WaConnection. Each part of
 * Message stays null unless the JSON carries it, so readers test the parts one by one. Wrapper
 * parts nest a whole Message again. DownloadMedia serializes the parsed message back to the
 * gateway, so only members declared here survive that round trip.
 */
using Newtonsoft.Json.Linq;

namespace ChatManagerShared
{
    /// <summary>
    /// The gateway's "message" event: one WhatsApp message with its chat id (JID), key and the
    /// message parts that the worker reads. Field names follow the gateway's JSON.
    /// </summary>
    public class WhatsappMessage
    {
        /// <summary>
        /// OnGatewayFrame passes this id, not key.id, to TakePendingReply when the message is the
        /// account's own.
        /// </summary>
        public string id { get; set; }
        public string token { get; set; }
        public string messageType { get; set; }
        public string pushName { get; set; }
        /// <summary>
        /// key.fromMe decides the route in OnGatewayFrame: true goes to RabbitAccount after taking
        /// a pending reply, false goes to RabbitContact.
        /// </summary>
        public MessageKey key { get; set; }
        public Message message { get; set; }
    }

    public class MessageKey
    {
        /// <summary>
        /// DownloadMedia uses key.id as the upload name when the message has no document fileName,
        /// and in its log line on a refused download.
        /// </summary>
        public string id { get; set; }
        public string remoteJid { get; set; }
        public bool fromMe { get; set; }
        public string participant { get; set; }
    }

    public class Message
    {
        public string conversation { get; set; }
        public TextMessage extendedTextMessage { get; set; }
        public FutureProofMessage editedMessage { get; set; }
        public ProtocolMessage protocolMessage { get; set; }
        public TemplateMessage templateMessage { get; set; }
        public MediaMessage imageMessage { get; set; }
        public MediaMessage videoMessage { get; set; }
        public MediaMessage documentMessage { get; set; }
        public FutureProofMessage documentWithCaptionMessage { get; set; }
        public MediaMessage stickerMessage { get; set; }
        public ContactMessage contactMessage { get; set; }
        public ContactsArrayMessage contactsArrayMessage { get; set; }
        public MediaMessage audioMessage { get; set; }
        public LocationMessage locationMessage { get; set; }
        public ProductMessage productMessage { get; set; }
        public OrderMessage orderMessage { get; set; }
        public InteractiveMessage interactiveMessage { get; set; }
        public PollCreationMessage pollCreationMessageV3 { get; set; }
        public FutureProofMessage viewOnceMessageV2 { get; set; }
        /// <summary>
        /// When Message is serialized back in DownloadMedia, each null part is written out as null
        /// under Newtonsoft's default settings.
        /// </summary>
        public MessageContextInfo messageContextInfo { get; set; }
    }

    /// <summary>A wrapper around another message: edits, view-once media, documents with captions.</summary>
    public class FutureProofMessage
    {
        /// <summary>
        /// The wrapped Message has the same shape as the outer one, so a view-once image is read at
        /// viewOnceMessageV2.message.imageMessage.
        /// </summary>
        public Message message { get; set; }
    }

    public class ProtocolMessage
    {
        public MessageKey key { get; set; }
        public Message editedMessage { get; set; }
    }

    /// <summary>The quoted message, when this message is a reply.</summary>
    public class ContextInfo
    {
        /// <summary>
        /// Kept as a raw JToken so a quoted message of any shape parses. Newtonsoft still matches
        /// "quotedMessage" and "stanzaId" here, because its name matching falls back to ignoring
        /// case.
        /// </summary>
        public JToken QuotedMessage { get; set; }
        public string StanzaId { get; set; }
    }

    public class TextMessage
    {
        public string text { get; set; }
        public ContextInfo contextInfo { get; set; }
    }

    public class TemplateMessage
    {
        public HydratedTemplate hydratedTemplate { get; set; }
    }

    public class HydratedTemplate
    {
        public string hydratedTitleText { get; set; }
        public string hydratedContentText { get; set; }
        public string hydratedFooterText { get; set; }
    }

    /// <summary>Image, video, document, sticker or audio; url is where the gateway gets the media.</summary>
    public class MediaMessage
    {
        public string url { get; set; }
        public string mimetype { get; set; }
        public string caption { get; set; }
        /// <summary>
        /// DownloadMedia takes this, from documentMessage only, as the name of the uploaded file.
        /// </summary>
        public string fileName { get; set; }
        public ContextInfo contextInfo { get; set; }
    }

    public class ContactMessage
    {
        public string displayName { get; set; }
        public string vcard { get; set; }
        public ContextInfo contextInfo { get; set; }
    }

    public class ContactsArrayMessage
    {
        public List<ContactMessage> contacts { get; set; }
        public ContextInfo contextInfo { get; set; }
    }

    public class LocationMessage
    {
        public double degreesLatitude { get; set; }
        public double degreesLongitude { get; set; }
        public string name { get; set; }
        public string address { get; set; }
        public string jpegThumbnail { get; set; }
        public ContextInfo contextInfo { get; set; }
    }

    public class ProductMessage
    {
        public Product product { get; set; }
        public ContextInfo contextInfo { get; set; }
    }

    public class Product
    {
        public ProductImage productImage { get; set; }
        public string productId { get; set; }
        public string title { get; set; }
        public string description { get; set; }
        public string priceAmount1000 { get; set; }
    }

    public class ProductImage
    {
        public string mimetype { get; set; }
        public string jpegThumbnail { get; set; }
    }

    public class OrderMessage
    {
        public string thumbnail { get; set; }
        public int itemCount { get; set; }
        public string orderTitle { get; set; }
        public string totalAmount1000 { get; set; }
        public string totalCurrencyCode { get; set; }
        public ContextInfo contextInfo { get; set; }
    }

    public class InteractiveMessage
    {
        public InteractiveHeader header { get; set; }
        public TextMessage body { get; set; }
        public NativeFlowMessage nativeFlowMessage { get; set; }
        public ContextInfo contextInfo { get; set; }
    }

    public class InteractiveHeader
    {
        public string jpegThumbnail { get; set; }
    }

    public class NativeFlowMessage
    {
        public List<NativeFlowButton> buttons { get; set; }
    }

    public class NativeFlowButton
    {
        public string name { get; set; }
        /// <summary>
        /// Holds JSON as text, so its parameters need a second parse after the message itself is
        /// read.
        /// </summary>
        public string buttonParamsJson { get; set; }
    }

    public class PollCreationMessage
    {
        public string name { get; set; }
        /// <summary>
        /// A raw JToken, so the options parse whatever their shape.
        /// </summary>
        public JToken options { get; set; }
        public int selectableOptionsCount { get; set; }
        public ContextInfo contextInfo { get; set; }
    }

    public class MessageContextInfo
    {
        public DeviceListMetadata deviceListMetadata { get; set; }
    }

    public class DeviceListMetadata
    {
        public string recipientKeyHash { get; set; }
    }

    /// <summary>The gateway's metadata of a group chat.</summary>
    public class Group
    {
        /// <summary>
        /// Members of the gateway's group JSON other than subject and desc are skipped when it is
        /// read into this type.
        /// </summary>
        public GroupData data { get; set; }
    }

    public class GroupData
    {
        public string subject { get; set; }
        public string desc { get; set; }
    }

    /// <summary>The gateway's "connection" event: the WhatsApp user that the account is signed in as.</summary>
    public class WaConnection
    {
        /// <summary>
        /// OnGatewayFrame stores this object in _lstUser under the event's id, replacing any
        /// earlier entry for that account.
        /// </summary>
        public WaUser user { get; set; }
    }

    public class WaUser
    {
        /// <summary>
        /// The WhatsApp id the account is signed in as; OnGatewayFrame logs it on each connection
        /// event.
        /// </summary>
        public string id { get; set; }
        public string name { get; set; }
    }
}
