using System;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ModbusTool.Communication
{
    /// <summary>
    /// Tcp client connection handler
    /// </summary>
    public class TcpConnection
    {
        /// <summary>
        /// Client instance
        /// </summary>
        private TcpClient mTcpClient;

        /// <summary>
        /// Indicates if connection is started
        /// </summary>
        private bool mStarted;

        /// <summary>
        /// IP Address
        /// </summary>
        private IPAddress mAddress;

        /// <summary>
        /// Tcp Port
        /// </summary>
        private int mPort;

        /// <summary>
        /// Indicates if event disconnect event is raised
        /// </summary>
        private bool mDisconnectRaised;

        /// <summary>
        /// Counts the starts; a connect loop runs only while its own start is the latest
        /// </summary>
        private int mStartCount;

        /// <summary>
        /// Event on a succeful connection
        /// </summary>
        public event EventHandler Connected;

        /// <summary>
        /// Event when connection is lost
        /// </summary>
        public event EventHandler Disconnected;

        /// <summary>
        /// Holds the client created by the latest connect attempt. It is null before the first
        /// attempt.
        /// </summary>
        public TcpClient TcpClient
        {
            get
            {
                return mTcpClient;
            }
        }

        /// <summary>
        /// Start connecting to the station and stay connected
        /// </summary>
        /// <param name="address">Modbus connection address</param>
        /// <param name="port">Modbus connection port</param>
        public void Start(IPAddress address, int port)
        {
            // A second Start while running is ignored, along with its address and port.
            if (mStarted)
            {
                return;
            }

            mStarted = true;
            mAddress = address;
            mPort = port;
            // Starts as already raised, so no Disconnected event fires before the first successful
            // connection.
            mDisconnectRaised = true;
            var start = ++mStartCount;
            Task.Factory.StartNew(() =>
            {
                bool connected = false;
                while (mStarted && start == mStartCount)
                {
                    // Start a connect attempt when not connected
                    if (!connected || mTcpClient == null || mTcpClient.Client == null || !mTcpClient.Connected)
                    {
                        connected = TryConnect(500);
                    }

                    // Raise disconnected event
                    if (!connected)
                    {
                        // Raised once per lost connection; OnConnect re-arms it.
                        if (!mDisconnectRaised)
                        {
                            if (Disconnected != null)
                            {
                                Disconnected(this, EventArgs.Empty);
                            }
                            mDisconnectRaised = true;
                        }
                    }

                    Thread.Sleep(5);
                }
            });
        }

        /// <summary>
        /// Start a connect attempt
        /// </summary>
        /// <param name="timeOut">Time in ms the process waits for a connection</param>
        /// <returns>true when connected</returns>
        private bool TryConnect(int timeOut)
        {
            try
            {
                Log.WriteDebug("Try to connect: " + mAddress);
                // The client of the lost connection is closed before a new one takes its place.
                mTcpClient?.Close();
                var client = mTcpClient = new TcpClient();
                var result = client.BeginConnect(mAddress, mPort, OnConnect, null);
                // Waits up to timeOut + 100 ms for the connect to complete, then checks Connected
                // for up to timeOut more. A timeout of 500 gives at most about 1.1 s.
                result.AsyncWaitHandle.WaitOne(timeOut + 100, true);
                var st = Stopwatch.StartNew();
                while (!client.Connected && st.ElapsedMilliseconds < timeOut)
                {
                    Thread.Sleep(100);
                }

                if (!result.IsCompleted || !client.Connected)
                {
                    // A failed attempt closes its own client, and the next attempt creates a new
                    // one.
                    client.Close();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteDebug(":TryConnect process " + ex.StackTrace + "==>" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Callback when the client connection is successful
        /// </summary>
        /// <param name="ar"></param>
        private void OnConnect(IAsyncResult ar)
        {
            try
            {
                // Runs on a thread-pool thread, so Connected and everything its handlers start run
                // there as well.
                if (mTcpClient.Client != null && mTcpClient.Connected)
                {
                    mTcpClient.EndConnect(ar);
                    Log.WriteDebug("Connected to " + mAddress + " " + mPort);

                    mDisconnectRaised = false;
                    if (Connected != null)
                    {
                        Connected(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteDebug("Exception on OnConnect ex: " + ex.Message);
            }
        }

        /// <summary>
        /// Stop connection
        /// </summary>
        public void Stop()
        {
            if (!mStarted)
            {
                return;
            }

            mStarted = false;
            // Disconnected is raised only when a client is connected at this moment. A client
            // still connecting is closed too, so it cannot connect after Stop. The connect loop
            // ends on its next pass.
            if (mTcpClient != null && mTcpClient.Connected)
            {
                mTcpClient.Close();
                if (Disconnected != null)
                {
                    Disconnected(this, EventArgs.Empty);
                }
            }
            else
            {
                mTcpClient?.Close();
            }
        }
    }
}
