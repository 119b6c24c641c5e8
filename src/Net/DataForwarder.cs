/*
 * Pumps bytes from one accepted local TCP client into NetInit.sendData, and writes bytes that
 * arrive for the same rid back to that client through send. run executes on the thread made by
 * startthread: it announces the rid, forwards each chunk it reads, and on end of stream or any
 * error closes the client and unregisters the rid from NetInit.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace BelraTix.Net
{
    /// <summary>
    /// Relays one local TCP client over the shared channel, tagged by rid. All socket access goes
    /// through socketLock so send, stop and the read loop's cleanup never overlap.
    /// </summary>
    class DataForwarder
    {
        private NetworkStream stream;
        private TcpClient client;
        private Thread thread;


        private long rid;
        private object socketLock = new object();

        public DataForwarder(long rid, TcpClient client)
        {
            this.rid = rid;
            this.client = client;
            this.stream = client.GetStream();
        }

        public void startthread()
        {
            lock (socketLock)
            {
                thread = new Thread(run);
                thread.Start();
            }
        }

        public void stopthread()
        {
            lock (socketLock)
            {
                try
                {
                    client.Close();
                }
                catch (Exception e) { }
            }
        }

        public void send(int len, byte[] buffer)
        {
            lock (socketLock)
            {
                if (this.stream != null)
                {
                    try
                    {
                        stream.Write(buffer, 0, len);
                    }
                    catch (System.Exception e)
                    {
                        Model.Logger.logMessage(Model.Logger.Severity.ERROR, e.Message);
                        log.Error("could not send data", e);
                        try
                        {
                            // Closing the client after a failed write makes run's pending Read
                            // fail, so its finally block unregisters the rid.
                            client.Close();
                        }
                        catch (Exception e2) { }
                    }

                }
            }
        }

        public void run()
        {
            byte[] buffer = new byte[NetUtils.BIGBUFSIZE];
            int count;
            try
            {
                // A bare rid with no payload is sent first, before any data frame.
                NetInit.sendData(rid.ToString(), 0, null);
                do
                {
                    // A count of 0 means the peer closed its side, which ends the loop.
                    count = stream.Read(buffer, 0, NetUtils.BIGBUFSIZE);
                    if (count > 0)
                    {
                        // The header carries the rid and byte count: rid 7 reading 512 bytes sends
                        // "D:7:512" followed by those 512 buffer bytes.
                        NetInit.sendData("D:" + rid + ":" + count, count, buffer);
                    }
                } while (count > 0);
            }
            catch (Exception e)
            {
            }
            finally
            {
                // Cleanup holds socketLock so it cannot interleave with a concurrent send or
                // stopthread; each step has its own try, so a failed close still lets
                // removeForwarder run.
                lock (socketLock)
                {
                    try
                    {
                        client.Close();
                    }
                    catch (System.Exception e) { }
                    try
                    {
                        NetInit.removeForwarder(rid);
                    }
                    catch (System.Exception e) { }
                }
            }
        }
        static readonly log4net.ILog log = log4net.LogManager.GetLogger("DataForwarder"); 

    }
}
