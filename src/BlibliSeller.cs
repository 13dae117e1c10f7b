using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using static ChatManagerShared.ChatM;
using static ChatManagerShared.ChatM.BlibliChat;
using Newtonsoft.Json;
using Websocket.Client;
using ChatManagerShared;
using System.Data;
using System.ComponentModel.Design;
using RabbitMQ.Client;
namespace ChatBlibliSellerCom
{
    public partial class BlibliSeller
    {
        /// <summary>
        /// Timer handler for one account: drains this instance's queued messages. Declared async
        /// void, so anything thrown after an await is caught only by the try block here, never by
        /// the timer.
        /// </summary>
        private async void OnTimerAntrian(object source, EventArgs e)
        {
            // Records how far processing got, so the error log names the last stage reached. One
            // exception ends the whole batch, and any items not yet reached have already been left
            // in the queue for the next tick.
            int step = 0;
            try
            {
                step = 1;
                // The timer is stopped while the batch runs so ticks cannot overlap across the
                // awaits. The finally block always restarts it, even after an error.
                this.TimerAntrian.Stop();
                List<RabbitMsg> ltd = new List<RabbitMsg>();
                step = 2;
                // ToList takes a snapshot so the shared queue can be changed by Remove inside the
                // loop without breaking the enumeration. Only items whose Instance matches this
                // account's InstanceId are taken.
                List<RabbitMsg> lt = ChatM.MsgQueues.Where(x => x != null).Where(x => x.Instance == my.InstanceId).ToList();
                foreach (var td in lt)
                {
                    // The item is removed before it is processed, so an item that throws is
                    // dropped and is not retried on the next tick.
                    ChatM.MsgQueues.Remove(td);
                    step = 3;
                    Content data = td.Data;
                    CampaignDetail campaignResult = td.Detail;
                    Contact dtcontact = td.Contact;
                    step = 4;

                    // The null-forgiving operator only silences the compiler. A queued item with
                    // no Detail throws here, and the batch stops at step 4.
                    var listBodyFix = new List<string>() { campaignResult!.Body };
                    List<IdNama> lidnama = new() { new(td.ToId, td.ToName) };
                    List<ObsalinFile> lf = new();
                    step = 5;
                    var lParams = new List<string>();
                    // Attachment holds a JSON array of UploadFile. Each entry adds one file URL,
                    // built from BaseUrl plus "file/" plus the stored filename, and one marker
                    // string for the broker record. The two lists therefore stay the same length
                    // and in the same order.
                    if (!string.IsNullOrEmpty(data.Attachment))
                    {
                        step = 6;
                        var att = JsonConvert.DeserializeObject<UploadFile[]>(data.Attachment);

                        foreach (var item in att)
                        {
                            lf.Add(new ObsalinFile() { Filename = ChatM.Cfg.BaseUrl + "file/" + item.Filename, Caption = "" });
                            lParams.Add(item.OriginalName != null && item.OriginalName != "" ? "[-|<=BlibliSeller=>|-]" : "[-|<=BlibliSeller=>|-]");
                        }
                    }
                    step = 7;
                    // Campaign items are not sent directly. They are handed to the Outbox and
                    // recorded for the broker: one record for the body, then one more per
                    // attachment marker.
                    if (td.Source == "Campaign")
                    {

                        this.Outbox.AddMessage(lidnama, listBodyFix, lf, false, (data.Id), (campaignResult.Id), (campaignResult).ProcessBy);
                        // When Note is null the agent id is recorded as "0". dariCRM is always
                        // false in this branch, because Source is "Campaign" here.
                        this.ListPsnRbt.Add(new ListRabbit()
                        { IdTo = td.ToId, IdFrom = (td.Detail.ProcessBy).ToString(), IdAgent = (td.Detail.Note == null) ? "0" : td.Detail.Note!, IdPesan = data.Id, Pesan = campaignResult.Body, dariCRM = td.Source == "OutboxCRM" });
                        if (lParams.Count() > 0)
                        {
                            foreach (var par in lParams)
                            {
                                this.ListPsnRbt.Add(new ListRabbit()
                                { IdTo = td.ToId, IdFrom = (td.Detail.ProcessBy).ToString(), IdAgent = (td.Detail.Note == null) ? "0" : td.Detail.Note!, IdPesan = data.Id, Pesan = par, dariCRM = td.Source == "OutboxCRM" });

                            }
                        }

                    }
                    else if (td.Source == "BotpressCloud")
                    {
                        // For chatbot replies, Data.Body holds the webhook JSON, and type selects
                        // how the reply is rendered. Unknown types, or a missing payload, send
                        // nothing and record nothing for the broker.
                        var botRes = Newtonsoft.Json.JsonConvert.DeserializeObject<BotCloudWebhook>(td.Data.Body);
                        if (botRes != null && botRes.payload != null)
                        {
                            // The account is looked up to prefix each text with its BotName. If no
                            // account matches, acc is null, and every text branch below throws.
                            var acc = ChatM.Accounts.Where(x => x.ID == td.Detail.IdAccount).FirstOrDefault();

                            switch (botRes.type)
                            {
                                case "text":
                                    if (botRes.payload.text != null)
                                    {
                                        var backBot = await this.SendMessageText(acc.BotName + ": " + botRes.payload.text.ToString(), td.ToId, IdAlias: td.Data.Name);
                                    }
                                    break;
                                case "image":
                                    if (botRes.payload.imageUrl != null)
                                    {
                                        string file = botRes.payload.imageUrl.ToString();
                                        // Only URLs whose extension passes IsImage are sent as
                                        // images. Any other URL is sent as a text link labelled
                                        // Image.
                                        if (IsImage(Path.GetExtension(file)))
                                        {

                                            await this.SendMessageImage(file, td.ToId, td.ToName, data.Id, 0, 0, campaignResult.Note, td.Data.Name);
                                        }
                                        else
                                        {
                                            var backBot = await this.SendMessageText(acc.BotName + ": Image \n" + botRes.payload.imageUrl.ToString(), td.ToId, IdAlias: td.Data.Name);
                                        }
                                    }
                                    break;
                                case "audio":
                                    if (botRes.payload.audioUrl != null)
                                    {

                                        var backBot = await this.SendMessageText(acc.BotName + ": Audio \n" + botRes.payload.audioUrl.ToString(), td.ToId, IdAlias: td.Data.Name);
                                    }
                                    break;
                                case "video":
                                    if (botRes.payload.videoUrl != null)
                                    {
                                        var backBot = await this.SendMessageText(acc.BotName + ": Video \n" + botRes.payload.videoUrl.ToString(), td.ToId, IdAlias: td.Data.Name);
                                    }
                                    break;
                                case "file":
                                    if (botRes.payload.fileUrl != null && botRes.payload.title != null)
                                    {
                                        var backBot = await this.SendMessageText(acc.BotName + ": File \n" + botRes.payload.fileUrl.ToString(), td.ToId, IdAlias: td.Data.Name);
                                    }
                                    break;
                                case "carousel":
                                    if (botRes.payload.items != null)
                                    {
                                        string resText = "";
                                        string resImage = "";
                                        // Each item becomes "- title", subtitle and image URL on
                                        // separate lines, with items joined by one newline. A null
                                        // title, subtitle or imageUrl on any item throws.
                                        foreach (var item in botRes.payload.items)
                                        {
                                            resImage = "- " + item.title.ToString() + "\n" + item.subtitle.ToString() + "\n" + item.imageUrl.ToString() + "\n" + "";
                                            resText += (resText == "" ? resImage : "\n" + resImage);
                                        }
                                        if (resText != "")
                                        {
                                            var backBot = await this.SendMessageText(acc.BotName + ": " + "\n" + resText, td.ToId, 0, 0, 0, td.Data.Name);
                                        }

                                    }
                                    break;
                                case "card":
                                    if (botRes.payload.imageUrl != null)
                                    {
                                        string file = botRes.payload.imageUrl.ToString();
                                        if (IsImage(Path.GetExtension(file)))
                                        {
                                            var backBot = await this.SendMessageImage(file, td.ToId, td.ToName, data.Id, 0, 0, campaignResult.Note, td.Data.Name);
                                        }
                                        else
                                        {
                                            var backBot = await this.SendMessageText(acc.BotName + ": Image \n" + botRes.payload.imageUrl.ToString(), td.ToId, IdAlias: td.Data.Name);
                                        }
                                    }
                                    break;
                                case "location":
                                    if (botRes.payload.address != null && botRes.payload.latitude != null && botRes.payload.longitude != null)
                                    {
                                        // The location is sent as a maps link at zoom 20, built
                                        // from latitude and longitude. The address must be
                                        // present, but it is not included in the message.
                                        string urlq = $"https://maps.google.com/maps?q={botRes.payload.latitude.ToString()},{botRes.payload.longitude.ToString()}&z=20";
                                        var backBot = await this.SendMessageText(acc.BotName + ": " + urlq, td.ToId, 0, 0, 0, td.Data.Name);
                                    }
                                    break;
                                case "choice":
                                    if (botRes.payload.options != null)
                                    {
                                        string resText = "";
                                        string resChoice = "";
                                        foreach (var item in botRes.payload.options)
                                        {
                                            // Each option is rendered as its label plus an
                                            // instruction to type its value. For example, label
                                            // "Yes" with value "1" gives "- Yes" and then the line
                                            // ketik "1". The payload text is used as the heading,
                                            // so a null text throws.
                                            resChoice = "- " + item.label.ToString() + "\n" + $"    ketik \"{item.value.ToString()}\"";
                                            resText += (resText == "" ? resChoice : "\n" + resChoice);
                                        }
                                        if (resText != "")
                                        {
                                            var backBot = await this.SendMessageText(acc.BotName + ": " + botRes.payload.text.ToString() + "\n" + resText, td.ToId, IdAlias: td.Data.Name);
                                        }
                                    }
                                    break;
                            }
                        }


                    }
                    else
                    {
                        // One broker record is made per item. When the body is empty, the first
                        // attachment marker stands in for it, and that marker is then removed from
                        // the list.
                        this.ListPsnRbt.Add(new ListRabbit()
                        { IdTo = td.ToId, IdFrom = (td.Detail.ProcessBy).ToString(), IdAgent = (td.Detail.Note == null) ? "0" : td.Detail.Note!, IdPesan = data.Id, Pesan = campaignResult.Body == "" ? lParams.FirstOrDefault() : campaignResult.Body, dariCRM = td.Source == "OutboxCRM" });
                        if (lParams.Count > 0)
                        {
                            lParams.Remove(lParams.FirstOrDefault()!);
                        }
                        if (campaignResult.Body != "")
                        {
                            var sendTxt = await this.SendMessageText(campaignResult.Body, td.ToId, 0, 0, 0, td.Data.Name);
                            // Clearing Body after the text send is what allows the attachment loop
                            // below to run. When Body was empty from the start, the attachments
                            // are sent with no text.
                            campaignResult.Body = "";
                        }
                        if ((lf.Count() > 0 && campaignResult.Body == ""))
                        {
                            step = 8;
                            foreach (var file in lf)
                            {
                                step = 9;
                                // Only image attachments are sent. Other files are skipped without
                                // a message.
                                if (IsImage(Path.GetExtension(file.Filename)))
                                {

                                    await this.SendMessageImage(file.Filename, td.ToId, td.ToName, data.Id, 0, 0, campaignResult.Note!, td.Data.Name);
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"OnTimerAntrian step {step} : {ex.Message}", "Error");
            }
            finally
            {

                this.TimerAntrian.Start();
            }
        }
    }
}
