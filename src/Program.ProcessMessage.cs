/*
 * Turns one queued RabbitMsg into outgoing chat traffic, choosing the route by msg.Source. It
 * first parses any attachment list into absolute file links with display names. Campaign messages
 * are handed to Outbox.AddMessage. Botpress Cloud webhooks become a single Program.sendMessage
 * call chosen by payload type. Every other source sends the body text, or a map link, followed by
 * each attachment. Along the way it appends entries to the shared ChatM.ListPsnRbtWa list and
 * reads ChatM.Cfg.BaseUrl and Program.Account, while one catch records how far processing got.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Websocket.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using ChatManagerShared;
using System.Net.Http;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace BrataVel
{
    public partial class Program
    {
        /// <summary>
        /// The returned task completes normally even when a step throws, because the catch below
        /// logs and swallows the exception. Sends already awaited before the failure stay sent.
        /// </summary>
        public static async Task ProcessMessage(RabbitMsg msg)
        {
            // step holds the last step reached, so the error log shows roughly how far the
            // message got before failing. Steps 4 and 9 to 12 are never set, and all chatbot and
            // agent sending is logged as step 8 except the attachment loop (13).
            var step = 0;
            try
            {
                step = 1;
                step = 2;
                step = 3;
                var data = msg.Data;
                var detail = msg.Detail;
                step = 5;
                // ArrMsg and To are single-item lists read only by the Campaign branch's
                // Outbox.AddMessage call.
                List<string> ArrMsg = new List<string>() { detail.Body };
                List<IdNama> To = new List<IdNama>() { new IdNama(msg.ToId, msg.ToName) };
                List<ObsalinFile> Attachments = new List<ObsalinFile>();
                // Stays empty unless the fallback branch finds the coordinate marker in the body;
                // the empty string is the "no map link" test used later.
                var Thumbnail = "";
                step = 6;
                // Holds one display name per uploaded file, in the same order as Attachments, for
                // the Campaign branch's per-file list entries.
                var media = new List<string>();
                if (!string.IsNullOrEmpty(data.Attachment))
                {
                    step = 7;
                    // data.Attachment must be a JSON array of UploadFile. A JSON "null" leaves
                    // Attachs null, so the foreach throws and the error is logged as step 7.
                    var Attachs = JsonConvert.DeserializeObject<UploadFile[]>(data.Attachment);
                    foreach (var a in Attachs)
                    {
                        // Filename becomes BaseUrl + "file/" + stored name, so "abc.pdf" turns
                        // into BaseUrl + "file/abc.pdf". A null or empty OriginalName is replaced
                        // by a fixed marker string that the attachment loop later tests for by
                        // exact match.
                        Attachments.Add(new ObsalinFile()
                        {
                            Filename = ChatM.Cfg.BaseUrl + "file/" + a.Filename,
                            Caption = "",
                            Name = a.OriginalName != null && a.OriginalName != "" ? a.OriginalName : "[-|<=WhatsApp=>|-]"
                        });
                        media.Add(a.OriginalName != null && a.OriginalName != "" ? a.OriginalName : "[-|<=WhatsApp=>|-]");
                    }
                }

                step = 8;
                // Nothing is sent directly here; the message goes to Outbox.AddMessage with no
                // await, and only list entries are recorded.
                if (msg.Source == "Campaign")
                {
                    Outbox.AddMessage(To, ArrMsg, Attachments, false, data.Id, detail.Id, detail.ProcessBy);
                    // Adds one entry for the body and then one per attachment name, all sharing
                    // IdPesan = data.Id; IdAgent falls back to "0" when Note is null.
                    ChatM.ListPsnRbtWa.Add(new ListRabbit()
                    {
                        IdTo = msg.ToId,
                        IdFrom = msg.Detail.ProcessBy.ToString(),
                        IdAgent = (msg.Detail.Note == null ? "0" : msg.Detail.Note),
                        IdPesan = data.Id,
                        Pesan = detail.Body,
                        dariCRM = (msg.Source == "OutboxCRM")
                    });
                    if (media.Count() > 0)
                    {
                        foreach (var m in media)
                        {
                            ChatM.ListPsnRbtWa.Add(new ListRabbit()
                            {
                                IdTo = msg.ToId,
                                IdFrom = msg.Detail.ProcessBy.ToString(),
                                IdAgent = (msg.Detail.Note == null ? "0" : msg.Detail.Note),
                                IdPesan = data.Id,
                                Pesan = m,
                                dariCRM = (msg.Source == "OutboxCRM")
                            });
                        }
                    }
                }
                else if (msg.Source == "BotpressCloud")
                {
                    // The webhook JSON is read from msg.Data.Body, not detail.Body. A null webhook
                    // or null payload sends nothing and logs nothing.
                    var webhook = JsonConvert.DeserializeObject<ChatM.BotCloudWebhook>(msg.Data.Body);
                    if (webhook != null)
                    {
                        if (webhook.payload != null)
                        {
                            // The account's BotName prefixes text-style replies only; image,
                            // audio, video, file and card replies send the bare URL.
                            var acc = Program.Account;
                            switch (webhook.type)
                            {
                                case "image":
                                    {
                                        var image_url = webhook.payload.imageUrl;
                                        if (image_url != null)
                                        {
                                            await Program.sendMessage(detail.ProcessBy.ToString(), webhook.payload.imageUrl.ToString(), msg.ToId, "", "image");
                                        }
                                    }
                                    break;
                                case "audio":
                                    {
                                        var audio_url = webhook.payload.audioUrl;
                                        if (audio_url != null)
                                        {
                                            string audioName = webhook.payload.audioUrl.ToString();
                                            // The type passed on is the text after the last dot of
                                            // the URL, so ".../voice.ogg" gives "ogg"; a URL with
                                            // no dot passes the whole URL as the type.
                                            var ext = audioName.Split('.');
                                            var extensionFile = ext[ext.Length - 1];
                                            await Program.sendMessage(detail.ProcessBy.ToString(), webhook.payload.audioUrl.ToString(), msg.ToId, "", extensionFile);
                                        }
                                    }
                                    break;
                                case "video":
                                    {
                                        var url = webhook.payload.videoUrl;
                                        if (url != null)
                                        {
                                            await Program.sendMessage(detail.ProcessBy.ToString(), webhook.payload.videoUrl.ToString(), msg.ToId, "", "video");
                                        }
                                    }
                                    break;
                                case "file":
                                    {
                                        var url = webhook.payload.fileUrl;
                                        if (url != null)
                                        {
                                            // Sends only when both fileUrl and title exist. The
                                            // type comes from the title's last extension, and the
                                            // name is the text before the first ".ext":
                                            // "report.pdf" gives type "pdf" and name "report", and
                                            // "a.pdf.pdf" gives name "a".
                                            var title = webhook.payload.title;
                                            if (title != null)
                                            {
                                                string fileTitle = webhook.payload.title.ToString();
                                                var ext = fileTitle.Split('.');
                                                var extensionFile = ext[ext.Length - 1];
                                                await Program.sendMessage(detail.ProcessBy.ToString(), webhook.payload.fileUrl.ToString(), msg.ToId, "", extensionFile, fileTitle.Split($".{extensionFile}")[0]);
                                            }
                                        }
                                    }
                                    break;
                                case "carousel":
                                    // Each item becomes "- title\nsubtitle\nimageUrl\n". Blocks
                                    // after the first get an extra leading newline, so items end
                                    // up separated by a blank line. An item with a null title,
                                    // subtitle or imageUrl throws at ToString.
                                    if (webhook.payload.items != null)
                                    {
                                        var resp = "";
                                        var resp_res = "";
                                        foreach (var d in webhook.payload.items)
                                        {
                                            resp_res = "- " + d.title.ToString() + "\n" + d.subtitle.ToString() + "\n" + d.imageUrl.ToString() + "\n";
                                            resp = resp + (resp == "" ? resp_res : "\n" + resp_res);
                                        }

                                        if (resp != "")
                                        {
                                            await Program.sendMessage(detail.ProcessBy.ToString(), $"{acc.BotName}: \n{resp}", msg.ToId, "", "text");
                                        }
                                    }
                                    break;
                                // A card is sent only as its image, exactly as in the image case;
                                // no other card field is read.
                                case "card":
                                    {
                                        var image_url = webhook.payload.imageUrl;
                                        if (image_url != null)
                                        {
                                            await Program.sendMessage(detail.ProcessBy.ToString(), webhook.payload.imageUrl.ToString(), msg.ToId, "", "image");
                                        }
                                    }
                                    break;
                                case "location":
                                    {
                                        var addr = webhook.payload.address;
                                        var latt = webhook.payload.latitude;
                                        var longg = webhook.payload.longitude;
                                        // The address must be present even though only latitude
                                        // and longitude go into the map link, which uses zoom 20.
                                        if (addr != null && latt != null && longg != null)
                                        {
                                            string resp_res = string.Format("https://maps.google.com/maps?q={0},{1}&z=20", webhook.payload.latitude.ToString(), webhook.payload.longitude.ToString());
                                            await Program.sendMessage(detail.ProcessBy.ToString(), $"{acc.BotName}: {resp_res}", msg.ToId, "", "text");
                                        }
                                    }
                                    break;
                                // Options (Yes,1),(No,2) produce "- Yes\n    ketik \"1\"\n- No\n
                                // ketik \"2\"", sent under the bot name and payload text. A null
                                // payload.text throws at ToString.
                                case "choice":
                                    if (webhook.payload.options != null)
                                    {
                                        var resp = "";
                                        var resp_res = "";
                                        foreach (var d in webhook.payload.options)
                                        {
                                            resp_res = "- " + d.label.ToString() + "\n" + $"    ketik \"{d.value.ToString()}\"";
                                            resp = resp + (resp == "" ? resp_res : "\n" + resp_res);
                                        }
                                        if (resp != "")
                                        {
                                            await Program.sendMessage(detail.ProcessBy.ToString(), acc.BotName + ": " + webhook.payload.text.ToString() + "\n" + resp, msg.ToId, "", "text");
                                        }
                                    }
                                    break;
                                // Formatted and sent exactly like "choice".
                                case "dropdown":
                                    if (webhook.payload.options != null)
                                    {
                                        var resp = "";
                                        var resp_res = "";
                                        foreach (var d in webhook.payload.options)
                                        {
                                            resp_res = "- " + d.label.ToString() + "\n" + $"    ketik \"{d.value.ToString()}\"";
                                            resp = resp + (resp == "" ? resp_res : "\n" + resp_res);
                                        }
                                        if (resp != "")
                                        {
                                            await Program.sendMessage(detail.ProcessBy.ToString(), acc.BotName + ": " + webhook.payload.text.ToString() + "\n" + resp, msg.ToId, "", "text");
                                        }
                                    }
                                    break;
                                case "text":
                                    if (webhook.payload.text != null)
                                    {
                                        await Program.sendMessage(detail.ProcessBy.ToString(), acc.BotName + ": " + webhook.payload.text.ToString(), msg.ToId, "", "text");
                                    }
                                    break;
                                // Unknown types send nothing and only leave a warning.
                                default:
                                    Serilog.Log.Warning("ProcessMessage -> BotpressCloud -> " + webhook.type + " not found in case");
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    // In the fallback path the marker splits the body into latitude and longitude.
                    // "-6.2[-{=||=}-]106.8" yields q=-6.2,106.8 at zoom 21, and that link replaces
                    // the body as the text sent.
                    if (detail.Body.Contains("[-{=||=}-]"))
                    {
                        var strbody = detail.Body.Split("[-{=||=}-]");
                        if (strbody.Length > 0)
                        {
                            Thumbnail = $"https://maps.google.com/maps?q={strbody[0]},{strbody[1]}&z=21";
                        }
                    }
                    // Recorded only for a non-empty body. When a map link was built, the marker is
                    // appended to Note in IdAgent and the link is stored as Pesan.
                    if (detail.Body != "") ChatM.ListPsnRbtWa.Add(new ListRabbit()
                    {
                        IdTo = msg.ToId,
                        IdFrom = msg.Detail.ProcessBy.ToString(),
                        IdAgent = (msg.Detail.Note == null ? "0" : (Thumbnail != "" ? msg.Detail.Note + "[-{=||=}-]" : msg.Detail.Note)),
                        IdPesan = data.Id,
                        Pesan = (detail.Body == "" ? media.FirstOrDefault() : (Thumbnail != "" ? Thumbnail : detail.Body)),
                        dariCRM = (msg.Source == "OutboxCRM")
                    });

                    if (media.Count > 0) media.Remove(media.FirstOrDefault());

                    if (detail.Body != "")
                    {
                        // The same text chosen for Pesan is sent, along with data.Name and
                        // data.Desc.
                        await Program.sendMessage(detail.ProcessBy.ToString(), (Thumbnail != "" ? Thumbnail : detail.Body), msg.ToId, "", "text", null, 0, 0, data.Name, data.Desc);
                    }
                    // This clears Body on the msg.Detail object itself, so the caller's message
                    // has an empty body afterwards. The Body test on the next line therefore
                    // always passes, and only the attachment count decides.
                    detail.Body = "";

                    if (Attachments.Count() > 0 && detail.Body == "")
                    {
                        // Only one placeholder entry is recorded for the whole attachment set,
                        // unlike the Campaign branch's one entry per file.
                        ChatM.ListPsnRbtWa.Add(new ListRabbit()
                        {
                            IdTo = msg.ToId,
                            IdFrom = msg.Detail.ProcessBy.ToString(),
                            IdAgent = (msg.Detail.Note == null ? "0" : msg.Detail.Note),
                            IdPesan = data.Id,
                            Pesan = "[-|<=WhatsApp=>|-]",
                            dariCRM = (msg.Source == "OutboxCRM")
                        });

                        step = 13;
                        foreach (var a in Attachments)
                        {
                            // The type comes from the text after the last dot of the full URL. The
                            // check ignores case, so "JPG" is sent as an image and "MP4" as a video.
                            var ext = a.Filename.Split('.');
                            if (ext.Length > 0)
                            {
                                var extensionFile = ext[ext.Length - 1];
                                if (extensionFile.ToLowerInvariant() is "png" or "jpg" or "jpeg")
                                {
                                    await Program.sendMessage(detail.ProcessBy.ToString(), a.Filename, msg.ToId, a.Caption, "image", null, 0, 0, data.Name, data.Desc);
                                }
                                else if (extensionFile.ToLowerInvariant() == "mp4")
                                {
                                    // The name is a.Name cut before "." plus the extension spelled
                                    // as in the URL, so the match is case-sensitive. A URL ending
                                    // ".MP4" with Name "clip.mp4" leaves "clip.mp4" unchanged.
                                    await Program.sendMessage(detail.ProcessBy.ToString(), a.Filename, msg.ToId, a.Caption, "video", a.Name.Split($".{extensionFile}")[0], 0, 0, data.Name, data.Desc);
                                }
                                else
                                {
                                    // The marker means no original name was uploaded. In that case
                                    // the name sent is the full URL up to ".ext", for example
                                    // BaseUrl + "file/abc" for "abc.docx". Either way, the raw
                                    // extension is passed as the type.
                                    if (a.Name == "[-|<=WhatsApp=>|-]")
                                    {
                                        await Program.sendMessage(detail.ProcessBy.ToString(), a.Filename, msg.ToId, a.Caption, extensionFile, a.Filename.Split($".{extensionFile}")[0], 0, 0, data.Name, data.Desc);
                                    }
                                    else
                                    {
                                        await Program.sendMessage(detail.ProcessBy.ToString(), a.Filename, msg.ToId, a.Caption, extensionFile, a.Name, 0, 0, data.Name, data.Desc);
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                // Only the exception message and the last step are logged, with no stack trace.
                // The step shows how far the message got, but not which send inside that step
                // failed.
                Serilog.Log.Error($"ProcessMessage step {step}: {ex.Message}");
            }
        }
    }
}
