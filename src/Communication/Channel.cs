/*
 * Wraps a ModbusMasterController built from the configuration and data items, and re-raises each
 * of its five events with this Channel as sender and empty event args, so subscribers never deal
 * with the controller directly. Start, Stop and Poll pass straight through to the controller. On
 * an error, the controller's LastErrorMessage is copied into this object's own property before
 * ErrorOccurred is raised, so a handler reading LastErrorMessage sees the message for that error.
 */
using System;
using ModbusTool.Models;

namespace ModbusTool.Communication
{
    /// <summary>
    /// A class that will be used to Interface with the various communication mediums
    /// </summary>
    internal class Channel
    {
        public event EventHandler TxSend;
        public event EventHandler RxReceived;
        public event EventHandler ErrorOccurred;
        public event EventHandler Connected;
        public event EventHandler Disconnected;

        public string LastErrorMessage { get; private set; }

        /// <summary>
        /// Created in the constructor and held for the Channel's lifetime; every event handler
        /// below and all three public methods go through it.
        /// </summary>
        private readonly ModbusMasterController mModbusMasterController;

        public Channel(CommunicationConfiguration configuration, DataItemList dataItems)
        {
            mModbusMasterController = new ModbusMasterController(configuration, dataItems);
            mModbusMasterController.TxSend += (_, _) =>
            {
                TxSend?.Invoke(this, EventArgs.Empty);
            };
            mModbusMasterController.RxReceived += (_, _) =>
            {
                RxReceived?.Invoke(this, EventArgs.Empty);
            };
            mModbusMasterController.ErrorOccurred += (_, _) =>
            {
                // The message is copied only when ErrorOccurred has a subscriber, so with no
                // subscriber LastErrorMessage keeps its earlier value.
                if (ErrorOccurred != null)
                {
                    LastErrorMessage = mModbusMasterController.LastErrorMessage;
                    ErrorOccurred.Invoke(this, EventArgs.Empty);
                }
            };
            mModbusMasterController.Connected += (_, _) =>
            {
                Connected?.Invoke(this, EventArgs.Empty);
            };
            mModbusMasterController.Disconnected += (_, _) =>
            {
                Disconnected?.Invoke(this, EventArgs.Empty);
            };
        }

        /// <summary>
        /// Start the communication
        /// </summary>
        public void Start()
        {
            mModbusMasterController.Start();
        }

        /// <summary>
        /// Stop the communication
        /// </summary>
        public void Stop()
        {
            mModbusMasterController.Stop();
        }

        /// <summary>
        /// Poll all data blocks once
        /// </summary>
        public void Poll()
        {
            mModbusMasterController.Poll();
        }
    }
}
