/*
 * Runs a blocking UDP request and reply loop: it binds a datagram socket on servicePort, waits for
 * datagrams, hands each sender's address and decoded text to the HandleMessage delegate, and sends
 * any non-empty response back to that sender. Logging and message handling are replaceable
 * delegates that default to console output and a handler that sends no reply. StartService runs
 * the loop on the caller's thread or on a background thread; StopService clears running and closes
 * the socket, which ends the loop. SendUDPMessage reuses the same socket to send to local ports.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace pbxcommon
{
    public delegate void LogDebug(string format, params object[] args);
    /// <summary>
    /// A null or empty resp means that no reply datagram is sent.
    /// </summary>
    public delegate void UDPMessageHandler(string remote, string message, out string resp);

    public class UDPService
    {

        private LogDebug Debug;
        private LogDebug Warn;

        private UDPMessageHandler HandleMessage;

        Socket connSock;
        int servicePort;
        int recvTimeout;
        int recvBuffSize;
        bool running;
        string serviceName;
        
        /// <summary>
        /// The name is used by SendUDPMessage to build keepalive messages.
        /// </summary>
        public UDPService(string name)
        {
            initialDefault();
            serviceName = name;
        }
        public UDPService()
        {
            initialDefault();
        }
        /// <summary>
        /// The 10000 ms receive timeout wakes the loop at least every 10 seconds so it can recheck
        /// running; a datagram larger than 1024 bytes does not fit the receive buffer.
        /// </summary>
        void initialDefault() {

            servicePort = 0;
            recvTimeout = 10000;
            recvBuffSize = 1024;
            running = false;
            connSock = null;
            Debug = new LogDebug(DefaultLog);
            Warn = new LogDebug(DefaultLog);
            HandleMessage = new UDPMessageHandler(DefaultMessageHandle);
        }

        public void SetDebug(LogDebug log)
        {
            Debug = log;
        }

      

        public void SetWarn(LogDebug log)
        {
            Warn = log;
        }

        public void SetHandle(UDPMessageHandler handle)
        {
            HandleMessage = handle;
        }

        /// <summary>
        /// Port 0 asks the system for any free port; after binding, the real port is stored back
        /// here.
        /// </summary>
        public void SetServicePort(int port) {

            servicePort = port;
        }
        public int GetServicePort()
        {

            return servicePort;
        }
        public bool Running() {
            return running;
        }
        /// <summary>
        /// IsBackground means the service thread does not keep the process alive once the
        /// foreground threads end.
        /// </summary>
        public void StartService(bool background) {
            
            if (background)
            {
                Thread th = new Thread(new ThreadStart(StartService));
                th.IsBackground = true;
                th.Start();
                return;
            }
            StartService();
        }

        public void StartService()
        {
            IPEndPoint servAddPoint = new IPEndPoint(IPAddress.Any, servicePort);
            // ReceiveFrom overwrites this endpoint with each datagram's sender, which is where the
            // reply is sent.
            EndPoint connAddPoint = servAddPoint;
            
            byte[] recvData = new byte[recvBuffSize];
            int recvSize;
            String response;
            string message;

            // If binding fails, connSock stays null and each ReceiveFrom falls into the generic
            // catch below, which sleeps 100 ms per pass.
            openServicePort();
            running = true;
            while (running)
            {
              
                try
                {
                    recvSize = connSock.ReceiveFrom(recvData, ref connAddPoint);
                    if (recvSize > 0)
                    {
                        // Incoming bytes are decoded, and replies encoded, with Encoding.Default,
                        // so peers must use the same code page.
                        response = Encoding.Default.GetString(recvData, 0, recvSize);
                        HandleMessage(connAddPoint.ToString(), response, out message);
                        if (!string.IsNullOrEmpty(message)) {

                            connSock.SendTo(Encoding.Default.GetBytes(message), connAddPoint);
                        }
                    }
                }
                catch (SocketException sock_e)
                {
                    // Timeouts are the normal 10-second wakeups and are not logged.
                    if (sock_e.SocketErrorCode != SocketError.TimedOut) {
                        Debug("UDPService recv socket fail code {0}, message {1}", sock_e.ErrorCode, sock_e.Message);
                    }

                }
                catch (ObjectDisposedException obj_e)
                {
                    // Raised when the socket has been closed under the loop; the socket is
                    // reopened only if StopService has not cleared running.
                    Debug("UDPService recv fail {0}", obj_e.Message);
                    if (running)
                    {
                        openServicePort();
                    }
                }
                catch (Exception e)
                {
                    Debug("UDPService recv fail {0}", e.Message);
                    Thread.Sleep(100);
                }
            }
            Warn("UDPService stoped on port {0}", servicePort);
        }

        public void StopService()
        {
            // Clearing running before closing makes the ObjectDisposedException that the close
            // triggers end the loop instead of reopening the port.
            running = false;
            closeServicePort();

        }

        public void SendUDPMessage(int destPort, string msg)
        {
            // An empty message is replaced by "keepalive:" plus the service name when a name was
            // given.
            if (string.IsNullOrEmpty(msg) && !string.IsNullOrEmpty(serviceName)) {

                msg = "keepalive:" + serviceName;
            }
            // Nothing is sent before the socket has been opened by StartService.
            if (connSock == null || string.IsNullOrEmpty(msg))
            {
                return;
            }
            try
            {
                // Always sends to the IPv4 loopback address; send failures are swallowed.
                IPEndPoint destIPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), destPort);
                connSock.SendTo(Encoding.Default.GetBytes(msg), destIPoint);
            }
            catch
            {
                 
            }
        }

        void openServicePort()
        {
            IPEndPoint servAddPoint = new IPEndPoint(IPAddress.Any, servicePort);
 
            try
            {
                // Closes any earlier socket first, so reopening after a failure does not leave two
                // sockets open.
                closeServicePort();
                connSock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                connSock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, recvTimeout);
                connSock.Bind(servAddPoint);
                // Reads back the bound port, so a requested port 0 becomes the one the system
                // assigned.
                servicePort = getSocketPort(connSock);
               
                // The arguments are swapped relative to their positions: {1} is the port and {0}
                // is the full local endpoint.
                Debug("UDPService local Port {1}, Listen IP {0}", connSock.LocalEndPoint.ToString(), servicePort);

               
            }
            catch (Exception e)
            {
                Warn("UDPService Listen local Port {0} fail, {1}", servicePort, e.Message);
                closeServicePort();
            }

        }

        void closeServicePort()
        {
            if (connSock != null)
            {
                connSock.Close();
                connSock = null;
            }
        }

        int getSocketPort(Socket sock) {

            int port = 0;

            try
            {
                string[] ss = sock.LocalEndPoint.ToString().Split(':');
                if (ss.Length == 2)
                {
                    port = int.Parse(ss[1]);
                }
            }
            catch {
                
                return port; }

            return port;
        }
        void DefaultLog(string format, params object[] args)
        {
            System.Console.WriteLine(format, args);
        }
        /// <summary>
        /// The default handler logs the message through Debug and sends no reply.
        /// </summary>
        void DefaultMessageHandle(string remote, string message, out string resp)
        {
            resp = "";
            Debug("recv from {0}, message:{1}", remote, message);
        }
    }

}
