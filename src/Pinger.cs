/*
 * Checks whether a host answers ICMP echo requests and reports the outcome through the
 * StatusRetrieved event. SendAsync lets only one check cycle run at a time. Each cycle runs on a
 * background task that sends up to three pings. After each send it waits on a second semaphore,
 * which the completion callback releases once it has set receivedStatus and counted a failure. The
 * loop ends at the first Up reply or the third Down, with a one-second pause after each failure,
 * and then raises the event with the final status and the asset.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Omnia.Adapters.Utils
{
    public class Pinger
    {
        /// <summary>
        /// Number of failed replies after which a cycle stops and reports Down.
        /// </summary>
        private const int checkStateCounter = 3;
        private readonly Asset assetToPing;
        private readonly byte[] bufferToSend = Encoding.ASCII.GetBytes("Diagnostic");

        private int currentStateCounterDown;
        /// <summary>
        /// Per-attempt reply wait in milliseconds, replaced by the constructor argument.
        /// </summary>
        private int timeout = 4000;
        private readonly Ping pingSender = new Ping();
        /// <summary>
        /// TTL 255, with fragmentation allowed.
        /// </summary>
        private readonly PingOptions pingOptions = new PingOptions(255, false);

        /// <summary>
        /// Held for a whole cycle, so a second SendAsync call blocks its caller until the running
        /// cycle finishes.
        /// </summary>
        private readonly Semaphore semaphoreObject = new Semaphore(1, 1);
        /// <summary>
        /// Starts at zero, so the loop blocks until the callback releases it once per reply.
        /// </summary>
        private readonly Semaphore semaphoreObjectToReping = new Semaphore(0, 1);

        private PingerStatus receivedStatus;

        public IPAddress IpAddress;

        public Pinger(IPAddress ipAddress, Asset assetToPing, int timeout = 4000)
        {
            this.timeout = timeout;
            IpAddress = ipAddress;
            this.assetToPing = assetToPing;

            // Every reply to SendAsync arrives through PingCompletedCallback.
            pingSender.PingCompleted += PingCompletedCallback;
        }

        public event NotifyStatusRetrieved StatusRetrieved;

        public delegate void NotifyStatusRetrieved(PingerStatus status, Asset asset);

        public void SendAsync()
        {
            semaphoreObject.WaitOne();
            currentStateCounterDown = 0;
            receivedStatus = PingerStatus.None;
            Task.Factory.StartNew(() =>
            {
                // For example, Down, Down, Up gives three sends and reports Up, while three Downs
                // bring the counter to 3 and report Down.
                while (receivedStatus != PingerStatus.Up && currentStateCounterDown < checkStateCounter)
                {
                    try
                    {
                        // The asset goes along as user state, which the callback requires.
                        pingSender.SendAsync(IpAddress, timeout, bufferToSend, pingOptions, assetToPing);
                    }
                    catch (Exception)
                    {
                        // A send that throws at once (e.g. after Dispose) gets no reply: the cycle ends Down.
                        receivedStatus = PingerStatus.Down;
                        break;
                    }

                    // Without this wait, the next send would start while the previous request is
                    // still pending.
                    semaphoreObjectToReping.WaitOne();
                    if (receivedStatus != PingerStatus.Up)
                    {
                        Thread.Sleep(1000);
                    }
                }

                // Released before raising the event so a handler may start another cycle without
                // blocking. The status is read first, as the next cycle resets it.
                var status = receivedStatus;
                semaphoreObject.Release();

                StatusRetrieved?.Invoke(status, assetToPing);
            });
        }

        private void PingCompletedCallback(object sender, PingCompletedEventArgs e)
        {
            if (!(e.UserState is Asset assetToPingCompletedEvent))
            {
                throw new ArgumentException("Invalid User state");
            }

            var ipAddress = assetToPingCompletedEvent.GetParameter<AssetParameter>("IP_ADDRESS")?.Value.ToString();
            // The status starts as Up; cancellation, an error, or a missing or unsuccessful reply
            // turns it to Down.
            receivedStatus = PingerStatus.Up;

            if (e.Cancelled || e.Error != null)
            {
                receivedStatus = PingerStatus.Down;
            }

            PingReply reply = e.Reply;
            if (reply == null || reply.Status != IPStatus.Success)
            {
                receivedStatus = PingerStatus.Down;
            }

            // Only failures are counted, and this count is what bounds the retry loop.
            if (receivedStatus == PingerStatus.Down)
            {
                currentStateCounterDown++;
            }

            Logger.Debug($"Pinger: uid {assetToPingCompletedEvent.Uid} with address {ipAddress} status {receivedStatus} - Actual Received: {reply?.Status}");
            // Wakes the loop in SendAsync so it can retry or finish.
            semaphoreObjectToReping.Release();
        }

        #region IDisposable Support

        protected virtual void Dispose(bool disposing)
        {
            pingSender?.Dispose();
        }

        ~Pinger()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Once disposed explicitly, the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
