/*
 * A per-seller queue of send jobs. AddMessage wraps one campaign item as a closure and writes it
 * to an unbounded channel. The loop started by Start runs the closures one at a time in write
 * order, so items never overlap and nothing is sent before Start is called. A job that throws is
 * logged, the rest of that job is skipped, and the loop moves on to the next job.
 */
using System.Threading.Channels;
using ChatManagerShared;

namespace ChatBlibliSellerCom.Logic
{
    /// <summary>
    /// Campaign sender of one seller: AddMessage keeps each item, and the loop that starts with the
    /// seller sends its bodies, then its image files, to every listed recipient, item after item.
    /// </summary>
    public class Outbox
    {
        private readonly BlibliSeller seller;
        /// <summary>
        /// Unbounded, so TryWrite succeeds as long as the writer stays open. Nothing in this class
        /// completes the writer, so the reading loop keeps waiting for more jobs.
        /// </summary>
        private readonly Channel<Func<Task>> antrian = Channel.CreateUnbounded<Func<Task>>();

        public Outbox(BlibliSeller seller)
        {
            this.seller = seller;
        }

        public void AddMessage(List<IdNama> tujuan, List<string> isi, List<ObsalinFile> files, bool prioritas, int idPesan, int idCampaign, int prosesOleh)
        {
            // The lists are captured by reference and read only when the job runs, so changes made
            // to them after AddMessage but before the job runs are what get sent.
            antrian.Writer.TryWrite(async () =>
            {
                foreach (var penerima in tujuan)
                {
                    foreach (var body in isi.Where(x => !string.IsNullOrEmpty(x)))
                    {
                        await seller.SendMessageText(body, penerima.Id, idPesan, idCampaign, prosesOleh);
                    }
                    // For files a.png and b.pdf, only the ones whose extension IsImage accepts are
                    // sent. The rest are skipped without a log entry.
                    foreach (var file in files.Where(x => BlibliSeller.IsImage(Path.GetExtension(x.Filename))))
                    {
                        await seller.SendMessageImage(file.Filename, penerima.Id, penerima.Nama, idPesan, idCampaign, prosesOleh, file.Caption, "");
                    }
                }
            });
        }

        public void Start()
        {
            Task.Run(async () =>
            {
                await foreach (var kirim in antrian.Reader.ReadAllAsync())
                {
                    try
                    {
                        // Awaited before the next job is read, which keeps jobs strictly in order.
                        // An exception here ends the current job, including any recipients not yet
                        // reached.
                        await kirim();
                    }
                    catch (Exception ex)
                    {
                        BlibliSeller.Logger.Error($"Outbox : {ex.Message}", "Error");
                    }
                }
            });
        }
    }
}
