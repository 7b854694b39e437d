/*
 * Sits above Channel and turns its events into running counters and a connection state for the
 * caller. Each TxSend, RxReceived and ErrorOccurred from the channel increments TxCount, RxCount
 * or ErrCount before being re-raised with this object as sender, and an error also copies the
 * channel's LastErrorMessage. Start and Stop set a transitional state (Connecting, Disconnecting)
 * before calling the channel. The channel's Connected and Disconnected events later set the final
 * state, and each of these changes raises ConnectionStateChanged.
 */
using System;
using ModbusTool.Models;

namespace ModbusTool.Communication
{
    public class CommManager
    {
        public event EventHandler TxSend;

        public event EventHandler RxReceived;

        public event EventHandler ErrorOccurred;

        public event EventHandler ConnectionStateChanged;

        private readonly Channel mChannel;

        public CommunicationConfiguration Configuration { get; private set; }

        /// <summary>
        /// The counters start at zero and are not reset by Start or Stop in this class.
        /// </summary>
        public int TxCount { get; private set; }

        public int RxCount { get; private set; }

        public int ErrCount { get; private set; }

        public string LastErrorMessage { get; private set; }

        /// <summary>
        /// Unlike the counters this setter is public, so a caller can change the state without
        /// ConnectionStateChanged being raised.
        /// </summary>
        public EConnectionState ConnectionState { get; set; }

        public CommManager(CommunicationConfiguration configuration, DataItemList dataItems)
        {
            // Both arguments are required; a null argument throws ApplicationException, not
            // ArgumentNullException.
            if (configuration == null)
                throw new ApplicationException("Configuration cannot be empty");
            if (dataItems == null)
                throw new ApplicationException("DataItemList cannot be empty");

            Configuration = configuration;
            mChannel = new Channel(Configuration, dataItems);
            mChannel.TxSend += (_, _) =>
            {
                TxCount++;
                TxSend?.Invoke(this, EventArgs.Empty);
            };
            mChannel.RxReceived += (_, _) =>
            {
                RxCount++;
                RxReceived?.Invoke(this, EventArgs.Empty);
            };
            mChannel.ErrorOccurred += (_, _) =>
            {
                ErrCount++;
                LastErrorMessage = mChannel.LastErrorMessage;
                ErrorOccurred?.Invoke(this, EventArgs.Empty);
            };
            mChannel.Connected += (_, _) =>
            {
                ConnectionState = EConnectionState.Connected;
                ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            };
            mChannel.Disconnected += (_, _) =>
            {
                ConnectionState = EConnectionState.Disconnected;
                ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public void Start()
        {
            // The state is set before the channel starts. If the channel raises Connected during
            // Start, the state is already Connected when the event below fires, and listeners are
            // notified twice.
            ConnectionState = EConnectionState.Connecting;
            mChannel.Start();
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Stop()
        {
            // Same order as Start: Disconnecting first, then the channel, then the notification,
            // which may report Disconnected if the channel raised it during Stop.
            ConnectionState = EConnectionState.Disconnecting;
            mChannel.Stop();
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Poll()
        {
            mChannel.Poll();
        }
    }
}
