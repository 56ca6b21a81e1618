/*
 * Queues outgoing chat messages and sends them one recipient at a time, paced by a one-second
 * timer. AddMessage makes one Outbox item per recipient, puts it in a min-priority heap, saves the
 * heap to a session file and may bring the next send closer. Each tick lowers a countdown. At zero
 * the timer stops, ProcessMessage dequeues one item and sends its texts and then its files through
 * sendMessage, and the timer restarts. The heap, the countdown and the urgent counter are shared
 * between callers and timer callbacks.
 */
using ChatManagerShared;
using Newtonsoft.Json;
using PriorityQueues;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace BrataVel
{
    public class WhatsAppOutbox
    {
        /// <summary>
        /// Each Elapsed event only lowers CounterNextProcess by one, so the countdown is measured
        /// in seconds. The constructor starts the timer.
        /// </summary>
        private readonly Timer TimerNextProcess = new() { Interval = 1000, Enabled = false };
        /// <summary>
        /// tipeMsg is "text", "image", "video" or the file's own extension. For video and other
        /// files, filename is the file name cut before its extension.
        /// </summary>
        public delegate Task SendMessage(string idAkun, string msg, string to, string caption, string tipeMsg, string filename = null, long campaignId = 0, long campaignResultId = 0,string replyId = "",string participantId =  "");
        /// <summary>
        /// Must be assigned before the countdown first runs out with items queued, because every
        /// send in ProcessMessage goes through it.
        /// </summary>
        public SendMessage sendMessage;
        /// <summary>
        /// The heap dequeues the smallest priority first. Urgent items take 1, 2, 3… from
        /// NextPriority, while normal items use their generated id, so urgent items come out first
        /// as long as the ids are larger. The consumer enqueues while the timer dequeues, so every
        /// change, read of the first item and save of the heap happens under a lock on it.
        /// </summary>
        private readonly IPriorityQueue<Outbox, long> LstOutbox = new BinaryHeap<Outbox, long>();
        /// <summary>
        /// When true, ticks do nothing, and AddMessage and ProcessMessage leave the countdown and
        /// the timer alone.
        /// </summary>
        private bool IsStopped = false;
        private bool AdaPerubahan = false;
        /// <summary>
        /// Last priority given to an urgent item. It is reset to 0 whenever SetTimerNextProcess
        /// finds the heap empty, so urgent numbering starts again at 1.
        /// </summary>
        private long NextPriority = 0;
        /// <summary>
        /// Seconds left before the next ProcessMessage. It starts at 30, so the first send waits
        /// about 30 ticks unless SetTimerNextProcess lowers it.
        /// </summary>
        private int  CounterNextProcess = 30;
        /// <summary>
        /// IntervalMin and IntervalMax are the bounds passed to every RandomGenerator.RandomNumber
        /// draw for the countdown.
        /// </summary>
        private int  IntervalMin = 0;
        private int  IntervalMax = 0;

        public WhatsAppOutbox(int min = 0,int max = 0)
        {
            this.IntervalMin = min;
            this.IntervalMax = max;
            TimerNextProcess.Elapsed += new ElapsedEventHandler(OnTimerNextProcess);
            TimerNextProcess.Start();
        }

        /// <summary>
        /// The whole queue is serialized, including items for other sender accounts, into
        /// "{Code}-{Id}.obsalin" under PathSessions. An unknown idAkun makes akun null; the
        /// exception that follows is logged and nothing is written.
        /// </summary>
        public void SaveOutboxToSessionFile(long idAkun)
        {
            try
            {
                var akun = ChatM.Accounts.Where(x => x.Id == idAkun).FirstOrDefault();
                var sessionName = $"{akun.Code}-{akun.Id}";
                lock (LstOutbox)
                {
                    var json = JsonConvert.SerializeObject(LstOutbox, Formatting.Indented);
                    // PathSessions is joined to the name with no separator, so it must end with
                    // one. Each save overwrites the file.
                    File.WriteAllText(ChatM.PathSessions + sessionName + ".obsalin", json);
                }
            }
            catch (Exception ex)
            {
                Log.Error("SaveOutboxToSessionFile: " + ex.Message);
            }
        }

        /// <summary>
        /// Can only lower the countdown, except when the heap is empty or holds one item. In those
        /// cases the countdown is replaced with a fresh random draw, which may make it larger.
        /// </summary>
        public void SetTimerNextProcess()
        {
            var Step = 0;
            try
            {
                Step = 1;
                if (LstOutbox.Count == 0) { 
                    NextPriority = 0;
                    CounterNextProcess = new RandomGenerator().RandomNumber(IntervalMin, IntervalMax);
                    return; 
                }
                Step = 2;
                int detikOutbox = new RandomGenerator().RandomNumber(IntervalMin, IntervalMax);
                Step = 3;
                Outbox outbox;
                // Peek is read under the lock, because the timer's Dequeue could otherwise change
                // the heap during the read.
                lock (LstOutbox) outbox = LstOutbox.Peek;
                if (outbox != null)
                {
                   Step = 6;
                    if (outbox.Priority < 1000000)
                        detikOutbox = new RandomGenerator().RandomNumber(IntervalMin, IntervalMax);
                    else if (outbox.Priority > 1000000 && outbox.Priority < 10000000) detikOutbox = new RandomGenerator().RandomNumber(IntervalMin, IntervalMax);
                }
                Step = 7;
                // With exactly one item, the countdown is replaced rather than lowered. For that
                // lone item, the delay is a fresh draw from IntervalMin to IntervalMax.
                if (LstOutbox.Count == 1)
                {
                    CounterNextProcess = new RandomGenerator().RandomNumber(IntervalMin, IntervalMax);
                    return;
                }
                Step = 8;
                // Keeps the smaller value. Countdown 25 with a draw of 10 becomes 10, but
                // countdown 5 with a draw of 10 stays 5, so a pending send is never pushed back.
                if (CounterNextProcess > detikOutbox) CounterNextProcess = detikOutbox;
            }
            catch (Exception ex)
            {
                Log.Error($"SetTimerNextProcess step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Each recipient becomes one Outbox item with its own copy of the messages, which its send
        /// empties, and the same file list. The file is saved after every enqueue, so a failure part
        /// way through leaves the earlier recipients already queued and saved.
        /// </summary>
        public void AddMessage(List<IdNama> SelectedIds, List<string> LstMessages, List<ObsalinFile> LstFiles, bool IsUrgent, long CampaigId = 0, long CampaignResultId = 0,long SenderAccountId = 0)
        {
            // Each Step value is included in the log message, to show where an exception was
            // thrown.
            var Step = 0;
            try
            {
                Step = 1;
                foreach (var NoWa in SelectedIds)
                {
                    Step = 2;
                    var NewId = IdGenerator2.NextId();
                    long Priority = NewId;
                    Step = 3;
                    if (IsUrgent)
                    {
                        NextPriority++;
                        Priority = NextPriority;
                    }
                    Step = 4;
                    var Msg = new Outbox(NewId, NoWa.Id, NoWa.Nama, LstMessages.ToList(), LstFiles, IsUrgent, Priority, CampaigId,CampaignResultId, SenderAccountId);
                    Step = 5;
                    lock (LstOutbox) LstOutbox.Enqueue(Msg, Priority);
                    Step = 6;
                    SaveOutboxToSessionFile(SenderAccountId);
                    AdaPerubahan = true;
                }
                Step = 7;
                // After queuing, the countdown may be lowered so the new items go out sooner.
                if (IsStopped) return;
                SetTimerNextProcess();
            }
            catch (Exception ex)
            {
                Log.Error($"AddMessage step {Step}: {ex.Message}");
            }
        }

        /// <summary>
        /// Handles exactly one item per call. It is called from the timer tick while the timer is
        /// stopped, so sends do not overlap.
        /// </summary>
        public async Task ProcessMessage()
        {
            var Step = 0;
            try
            {
                Step = 1;
                if (LstOutbox.Count != 0)
                {
                    Console.WriteLine("ListQueue " + LstOutbox.Count);
                    Step = 2;
                    Outbox o;
                    // The item leaves the heap before any send. Saves made during its sends no
                    // longer include it, and an exception here is logged without requeuing it.
                    lock (LstOutbox) o = LstOutbox.Dequeue();
                    AdaPerubahan = true;
                    Step = 3;
                    if (o != null)
                    {
                        Step = 4;
                        var msg = o.FirstMessage;
                        // An empty first message is dropped, and the next one, if any, becomes
                        // the first, so the other messages and the files are still sent.
                        if (msg == "")
                        {
                           o.Messages.Remove(o.FirstMessage);
                           msg = o.FirstMessage;
                        }
                        Step = 5;
                        var ToId = o.ToId;
                        Step = 7;
                        // Texts are sent in list order with a two-second pause after each, and the
                        // file is saved after every send.
                        if (!string.IsNullOrEmpty(msg))
                        {
                            Step = 11;
                            foreach (var message in o.Messages)
                            {
                                await sendMessage(o.SenderAccountId.ToString(), message, ToId, "", "text",null, o.CampaigId,o.CampaignResultId);
                                SaveOutboxToSessionFile(o.SenderAccountId);
                                await Task.Delay(2000);
                            }
                            Step = 12;
                            o.Messages.Clear();
                            // After the texts are cleared, MessageCount equals the number of
                            // files.
                            o.MessageCount = o.Messages.Count() + o.Files.Count();
                        }
                        Step = 12;
                        // Files are sent only once Messages is empty, and after the text loop it
                        // always is.
                        if (o.Files.Count() > 0 && o.Messages.Count() == 0)
                        {
                            Step = 13;
                            foreach (var file in o.Files)
                            {
                                var url = file.Filename;
                                var caption = file.Caption;
                                var ext = file.Filename.Split('.');
                                if (ext.Length != 0)
                                {
                                    // The extension is the text after the last dot, and it is
                                    // matched without regard to case. For "Report.final.PDF", the
                                    // extension is "PDF", which matches neither images nor mp4.
                                    // The file is then sent with tipeMsg "PDF", unlowered, and
                                    // with file.Name cut at its first ".PDF". A name with no dot
                                    // yields the whole name as its extension.
                                    var extensionFile = ext[ext.Length - 1];
                                    if (extensionFile.ToLowerInvariant() is "png" or "jpg" or "jpeg")
                                    {
                                        await sendMessage(o.SenderAccountId.ToString(), url, ToId, caption, "image",null, o.CampaigId, o.CampaignResultId);
                                    }
                                    else if (extensionFile.ToLowerInvariant() == "mp4")
                                    {
                                        await sendMessage(o.SenderAccountId.ToString(), url, ToId, caption, "video",file.Name.Split("." + extensionFile)[0], o.CampaigId, o.CampaignResultId);
                                    }
                                    else
                                    {
                                        await sendMessage(o.SenderAccountId.ToString(), url, ToId, caption, extensionFile,file.Name.Split("." + extensionFile)[0],o.CampaigId, o.CampaignResultId);
                                    }
                                    SaveOutboxToSessionFile(o.SenderAccountId);
                                    await Task.Delay(2000);
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error($"ProcessMessage step {Step}: {ex.Message}");
            }
            // Restarts the timer that OnTimerNextProcess stopped, after letting
            // SetTimerNextProcess shorten the fresh countdown. When stopped, the timer stays off.
            if (IsStopped) return;
            SetTimerNextProcess();
            TimerNextProcess.Start();
        }

        /// <summary>
        /// Elapsed handler, declared async void. The try around the await catches exceptions thrown
        /// by ProcessMessage.
        /// </summary>
        public async void OnTimerNextProcess(object source, EventArgs e)
        {
            var Step = 0;
            try
            {
                if (IsStopped) return;
                Step = 1;
                CounterNextProcess--;
                if (CounterNextProcess <= 0)
                {
                    Step = 2;
                    // The timer stops before the await, so no tick lowers the countdown while a
                    // send is in progress. ProcessMessage starts it again.
                    TimerNextProcess.Stop();
                    CounterNextProcess = new RandomGenerator().RandomNumber(IntervalMin, IntervalMax);
                    Step = 3;
                    await ProcessMessage();
                }
                else
                {
                    Step = 5;
                }
            }
            catch (Exception ex)
            {
                // Exceptions at Step 0, or with UI-control or disposed-object messages, stop the
                // timer without logging and without restarting it.
                if (Step == 0 || ex.Message.Contains("Invoke or BeginInvoke cannot be called on a control until") || ex.Message.Contains("Cannot access a disposed object"))
                {
                    TimerNextProcess.Stop();
                    return;
                }
                Log.Error($"OnTimerNextProcess step {Step}: {ex.Message}");
            }
        }
    }
}
