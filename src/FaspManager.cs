using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Norbenor.Transfer
{
    /// <summary>
    /// Starts transfers: opens a management port on this machine for each client process,
    /// launches the client and feeds its management messages to the session
    /// </summary>
    public class FaspManager
    {
        /// <summary>Sessions whose client has connected, by their management socket</summary>
        private readonly Dictionary<Socket, FileTransferSession> connectedSessions = new Dictionary<Socket, FileTransferSession>();

        /// <summary>Enable or disable debugging for the transfers started here</summary>
        private readonly bool debugEnabled;

        public FaspManager(bool debugEnabled = false)
        {
            this.debugEnabled = debugEnabled;
        }

        /// <summary>
        /// Starts the order, with one client process, and one session, for each of the order's
        /// processes
        /// </summary>
        /// <param name="order">The order</param>
        /// <param name="listener">The listener of each session, or null</param>
        /// <returns>The sessions, one a process</returns>
        /// <exception cref="FaspManagerException">A client could not be started</exception>
        public List<FileTransferSession> startTransfer(JobOrder order, FileTransferListener listener)
        {
            int nbProcesses = order.getXferParams().nbProcesses;
            Guid xferId = Guid.NewGuid();
            List<FileTransferSession> sessions = new List<FileTransferSession>();
            for (int i = 1; i <= nbProcesses; i++)
            {
                // With several processes each session has its own copy of the order, so that the
                // file list that one session's cleanup deletes is not another client's.
                JobOrder sessionOrder = nbProcesses == 1 ? order : new JobOrder(order.getSource().copy(), order.getDestination(), order.getXferParams());
                FileTransferSession session = new FileTransferSession(sessionOrder, listener, Guid.NewGuid().ToString(), debugEnabled);
                session.setXferId(xferId);
                session.setProcessIndex(i);
                session.setNbProcesses(nbProcesses);
                session.setFM(this);

                TcpListener mgmtListener = new TcpListener(IPAddress.Loopback, 0);
                mgmtListener.Start();
                try
                {
                    session.start(((IPEndPoint)mgmtListener.LocalEndpoint).Port);
                }
                catch (Exception)
                {
                    mgmtListener.Stop();
                    throw;
                }
                new Thread(() => serve(mgmtListener, session)) { IsBackground = true }.Start();
                sessions.Add(session);
            }
            return sessions;
        }

        /// <summary>Waits for the session's client to connect, then hands what it sends to the session until it closes</summary>
        private void serve(TcpListener mgmtListener, FileTransferSession session)
        {
            // A client that exits without connecting leaves the session FAILED.
            while (!mgmtListener.Server.Poll(100000, SelectMode.SelectRead))
            {
                if (session.isFinished())
                {
                    mgmtListener.Stop();
                    return;
                }
            }
            Socket socket = mgmtListener.AcceptSocket();
            mgmtListener.Stop();
            session.setWriteSocket(socket);
            lock (connectedSessions)
            {
                connectedSessions[socket] = session;
            }

            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] bytes = new byte[8192];
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            try
            {
                int count;
                while ((count = socket.Receive(bytes)) > 0)
                {
                    int charCount = decoder.GetChars(bytes, 0, count, chars, 0);
                    try
                    {
                        session.processReadData(new string(chars, 0, charCount));
                    }
                    catch (Exception e)
                    {
                        Logger.Log(TraceEventType.Error, session.getId() + " - Failed processing the management message: " + e);
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // The session closed the socket.
            }
            socket.Close();
        }

        /// <summary>Drops the entry of a session that has ended</summary>
        /// <param name="socket">The session's management socket; null if its client never connected</param>
        internal void removeCompletedSession(Socket socket)
        {
            if (socket == null)
            {
                return;
            }
            lock (connectedSessions)
            {
                connectedSessions.Remove(socket);
            }
        }
    }
}
