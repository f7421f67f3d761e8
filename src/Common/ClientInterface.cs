/*
 * A reusable TCP client for device modules. Init starts a background loop that connects with a
 * two-second limit and runs the subclass's InitClient and HandShake. While connected, the loop
 * calls PeriodSend about every 100 ms. SendData writes a command plus TerminalStr and gathers the
 * reply until the subclass's SplitRecv recognises it. Dispatch then passes the reply to the
 * ParseFunc registered for that command. A failed write, an error or a stream closed by the peer
 * marks the link lost, and the loop connects again one second after each failed try. DeInit stops
 * the loop and closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// Receives the recognised command and the rest of the reply; Dispatch ignores the returned
    /// bool.
    /// </summary>
    public delegate bool ParseFunc(string strCmd, string strParam);

    // The TCP client of a device module: a background thread connects, hands shake, polls with
    // PeriodSend and connects again when the link is lost.
    public abstract class ClientInterface
    {
        public Encoding EncodeType = Encoding.ASCII;
        public string TerminalStr = "\r\n";
        /// <summary>
        /// Written by the loop thread and by LinkLost on whichever thread was sending, hence
        /// volatile.
        /// </summary>
        protected volatile bool bIsConnect = false;
        /// <summary>
        /// Set from ExtractCmd just before each write, so SplitRecv can match the reply to the
        /// command last sent.
        /// </summary>
        protected string sSendCmd = "";
        string _ip;
        int _port;
        volatile bool _running = false;
        Thread _thread;
        /// <summary>
        /// Lets DeInit end the loop's one-second and 100 ms waits at once instead of waiting them
        /// out.
        /// </summary>
        ManualResetEvent _stop = new ManualResetEvent(false);
        /// <summary>
        /// Every user copies this field to a local first, because CloseLink on another thread can
        /// set it to null mid-call.
        /// </summary>
        TcpClient _client;
        Dictionary<string, ParseFunc> _parseFuncs = new Dictionary<string, ParseFunc>();

        /// <summary>
        /// Resets the stop event so that a client stopped by DeInit can be started again.
        /// </summary>
        public void Init(string ip, int port)
        {
            _ip = ip;
            _port = port;
            _stop.Reset();
            _running = true;
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Start();
        }
        public void DeInit()
        {
            _running = false;
            _stop.Set();
            // Closing first ends a pending read, so the thread stops soon.
            CloseLink();
            // Join is skipped when DeInit runs on the loop thread itself, since a thread joining
            // itself would never return.
            if (_thread != null && _thread != Thread.CurrentThread) { _thread.Join(); }
            // Closes a link the loop may have opened between the first close and the thread's
            // exit.
            CloseLink();
            bIsConnect = false;
        }
        public bool IsRunning()
        {
            return _running;
        }
        public bool IsConnected()
        {
            return bIsConnect;
        }
        public void AddParseFunc(string cmd, ParseFunc func)
        {
            lock (_parseFuncs) { _parseFuncs[cmd] = func; }
        }
        /// <summary>
        /// Returns the byte count written, or -1 when there is no link or the write throws; a throw
        /// also drops the link so the loop reconnects.
        /// </summary>
        public int SendRawData(byte[] data)
        {
            try
            {
                TcpClient client = _client;
                if (client == null) { return -1; }
                client.GetStream().Write(data, 0, data.Length);
                return data.Length;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                LinkLost();
            }
            return -1;
        }
        /// <summary>
        /// Returns the reply text gathered so far once Dispatch recognises it, or "" on no link,
        /// timeout, a closed stream or an error.
        /// </summary>
        public string SendData(string str, int waittime)
        {
            try
            {
                TcpClient client = _client;
                if (client == null) { return ""; }
                NetworkStream stream = client.GetStream();
                byte[] buf = new byte[1024];
                // Bytes of an earlier, late reply are dropped so that they are not taken as this one.
                while (client.Available > 0) { stream.Read(buf, 0, buf.Length); }
                string text = str + TerminalStr;
                sSendCmd = ExtractCmd(text);
                byte[] data = EncodeType.GetBytes(text);
                stream.Write(data, 0, data.Length);
                string recv = "";
                // waittime is in milliseconds; with 500 the loop gives up 500 ms after the write.
                DateTime end = DateTime.Now.AddMilliseconds(waittime);
                while (DateTime.Now < end)
                {
                    // Poll waits at most 20000 µs, which is 20 ms, so the deadline is checked
                    // often and Read is only called when data is waiting.
                    if (!client.Client.Poll(20000, SelectMode.SelectRead)) { continue; }
                    int len = stream.Read(buf, 0, buf.Length);
                    // A read of zero bytes means the peer closed the connection.
                    if (len == 0) { LinkLost(); return ""; }
                    // Text is gathered across reads, so a reply that arrives in several pieces is
                    // offered to SplitRecv whole each time.
                    recv += EncodeType.GetString(buf, 0, len);
                    if (Dispatch(recv)) { return recv; }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                LinkLost();
            }
            return "";
        }

        protected abstract bool HandShake();
        protected abstract void InitClient();
        protected abstract void ConnectBeginTrying();
        protected abstract void ConnectTried();
        protected abstract bool PeriodSend();
        public abstract string[] SplitRecv(string strRecv);
        public abstract string ExtractCmd(string strSend);

        /// <summary>
        /// Exceptions from the hooks are logged and the loop keeps running until DeInit clears
        /// _running.
        /// </summary>
        void Loop()
        {
            while (_running)
            {
                try
                {
                    if (!bIsConnect)
                    {
                        ConnectBeginTrying();
                        bIsConnect = Connect();
                        ConnectTried();
                        if (!bIsConnect)
                        {
                            CloseLink();
                            _stop.WaitOne(1000);
                        }
                    }
                    else
                    {
                        // The result of PeriodSend is not used; only a lost link, seen through
                        // bIsConnect, changes what the loop does.
                        PeriodSend();
                        _stop.WaitOne(100);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
            }
        }
        /// <summary>
        /// The new client is stored before InitClient and HandShake, so both can talk through
        /// SendData. A false handshake makes Loop close the link and retry.
        /// </summary>
        bool Connect()
        {
            try
            {
                TcpClient client = new TcpClient();
                // A refused connection makes Wait throw, which is logged below and counts as a
                // failed try.
                if (!client.ConnectAsync(_ip, _port).Wait(2000))
                {
                    client.Close();
                    return false;
                }
                _client = client;
                InitClient();
                return HandShake();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }
        // Hands a recognised reply to the parser registered for it; false while none is recognised.
        bool Dispatch(string recv)
        {
            // Returns true for any recognised command, even one with no registered parser, and
            // also when SplitRecv or the parser throws, so SendData stops waiting.
            try
            {
                string[] res = SplitRecv(recv);
                // SplitRecv must return at least two elements, and an empty first element means
                // the reply is not complete yet.
                if (res[0] == "") { return false; }
                ParseFunc func;
                lock (_parseFuncs) { _parseFuncs.TryGetValue(res[0], out func); }
                if (func != null) { func(res[0], res[1]); }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return true;
        }
        void LinkLost()
        {
            bIsConnect = false;
            CloseLink();
        }
        void CloseLink()
        {
            // The field is cleared before Close, so other threads stop using the client at once.
            TcpClient client = _client;
            _client = null;
            if (client != null) { client.Close(); }
        }
    }
}
