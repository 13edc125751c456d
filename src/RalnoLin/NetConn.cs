/*
 * Wraps one TCP client in two background threads. The reader splits the stream into frames of a
 * 4-byte length followed by that many bytes and posts each body, paired with this connection, to a
 * shared inbox queue. When reading stops for any reason, it sets closed and posts a null body as
 * the disconnect signal. The writer drains sendQ onto the stream in order. A null frame stops it,
 * after which Close completes the queue and closes the socket, which makes a pending read fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Concurrent;
using UnityEngine;

namespace RalnoLin
{
    /// <summary>One client connection: threaded read/write + accounting state.</summary>
    public class NetConn
    {
        public string name = "";
        public string ip = "";
        public int id;
        public bool ready;
        /// <summary>
        /// Written by both threads and by callers, hence volatile so each thread sees the latest
        /// value.
        /// </summary>
        public volatile bool closed;
        public int maxLen = 8000000;
        public float lastMsg;
        public float blockT;
        public float hurtT;
        public float chatT;
        public float invT;
        public float joinT;
        public float blockTok = 60;
        public float hurtTok = 12;
        public int strikes;
        public PlayerSave save;
        public Vector3 lastPos;
        public bool hasPos;
        public string updateZip;
        public int skin = -1;
        public int rank;
        public Vector3Int openCell;
        public int openKind;

        private readonly TcpClient tcp;
        private readonly NetworkStream ns;
        /// <summary>
        /// Frames go out in the order they were added; a null entry tells WriteLoop to stop.
        /// </summary>
        private readonly BlockingCollection<byte[]> sendQ = new BlockingCollection<byte[]>();
        private readonly ConcurrentQueue<KeyValuePair<NetConn, byte[]>> inbox;

        public NetConn(TcpClient t, ConcurrentQueue<KeyValuePair<NetConn, byte[]>> inbox, int maxLen = 8000000)
        {
            tcp = t; ns = t.GetStream(); this.inbox = inbox; this.maxLen = maxLen;
            try { ip = ((System.Net.IPEndPoint)t.Client.RemoteEndPoint).Address.ToString(); } catch (Exception) { }
            new Thread(ReadLoop) { IsBackground = true, Name = "net-read" }.Start();
            new Thread(WriteLoop) { IsBackground = true, Name = "net-write" }.Start();
        }

        private void ReadFull(byte[] buf, int n)
        {
            int got = 0;
            while (got < n)
            {
                // Read may return fewer bytes than asked, so this loops until n are in; a result
                // of 0 means the peer closed.
                int r = ns.Read(buf, got, n - got);
                if (r <= 0) throw new IOException("connexion fermée");
                got += r;
            }
        }

        private void ReadLoop()
        {
            try
            {
                byte[] hdr = new byte[4];
                while (!closed)
                {
                    ReadFull(hdr, 4);
                    // Byte order follows the machine; on a little-endian host the header bytes 10
                    // 00 00 00 give 16.
                    int len = BitConverter.ToInt32(hdr, 0);
                    // A zero, negative or oversized length ends the connection instead of
                    // allocating a buffer.
                    if (len < 1 || len > maxLen) throw new IOException("message invalide");
                    byte[] body = new byte[len];
                    ReadFull(body, len);
                    inbox.Enqueue(new KeyValuePair<NetConn, byte[]>(this, body));
                }
            }
            catch (Exception) { }
            closed = true;
            // Posted after closed is set, so a consumer that sees the null finds the flag already
            // true.
            inbox.Enqueue(new KeyValuePair<NetConn, byte[]>(this, null));
        }

        private void WriteLoop()
        {
            try
            {
                foreach (byte[] frame in sendQ.GetConsumingEnumerable())
                {
                    if (frame == null) break;
                    ns.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception) { }
            // Reached after the null marker or a write error, so the last frame from SendAndClose
            // is written before the socket closes.
            Close();
        }

        public void Send(byte[] frame)
        {
            if (closed) return;
            try { sendQ.Add(frame); } catch (Exception) { }
        }
        /// <summary>Send a final frame and close (after it has been written).</summary>
        public void SendAndClose(byte[] frame) { Send(frame); Send(null); }
        public void Close()
        {
            closed = true;
            try { sendQ.CompleteAdding(); } catch (Exception) { }
            try { tcp.Close(); } catch (Exception) { }
        }
    }
}
