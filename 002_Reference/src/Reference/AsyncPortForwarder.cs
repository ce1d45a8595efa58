/*
 * Relays TCP connections accepted on a loopback port to a fixed target host and port, copying
 * bytes both ways with a throttle. StartAsync accepts clients forever and hands each one to
 * HandleClientAsync without awaiting it, so connections run at the same time. Each connection
 * opens its own target client and runs two ForwardDataAsync loops, one per direction, and reports
 * failures only on the console.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Reference
{
    public class AsyncPortForwarder
    {
        private readonly int listenPort;
        private readonly string targetHost;
        private readonly int targetPort;
        private readonly int bufferSize;
        private readonly int transSpeed;
        /// <summary>
        /// bufferSize is in megabytes and transSpeed in megabytes per second, so the defaults give
        /// a 1 MB buffer and about 5 MB/s per direction.
        /// </summary>
        public AsyncPortForwarder(int listenPort, string targetHost, int targetPort, int bufferSize = 1, int transSpeed = 5)
        {
            this.listenPort = listenPort;
            this.targetHost = targetHost;
            this.targetPort = targetPort;
            this.bufferSize = bufferSize;
            this.transSpeed = transSpeed;
        }
        public async Task StartAsync()
        {
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.1"), listenPort);
            listener.Start();
            Console.WriteLine($"Async forwarding :{listenPort} -> {targetHost}:{targetPort}");

            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                // The task is discarded, so HandleClientAsync relies on its own catch for
                // failures.
                _ = HandleClientAsync(client); // 放入后台运行
            }
        }

        private async Task HandleClientAsync(TcpClient client)
        {
            try
            {
                using (client)
                using (TcpClient target = new TcpClient())
                {
                    // If the target cannot be reached, the catch below logs the error, and the
                    // using blocks dispose the client.
                    await target.ConnectAsync(targetHost, targetPort);
                    Console.WriteLine($"Client connected: {client.Client.RemoteEndPoint}");

                    using (var clientStream = client.GetStream())
                    using (var targetStream = target.GetStream())
                    {
                        var clientToTarget = ForwardDataAsync(clientStream, targetStream);
                        var targetToClient = ForwardDataAsync(targetStream, clientStream);

                        // Completes when both directions have seen end of stream; each passes its
                        // end on, so a peer that closes ends the other side too.
                        await Task.WhenAll(clientToTarget, targetToClient);
                    }

                    client.Close();
                    client.Dispose();
                    target.Close();
                    target.Dispose();
                    Console.WriteLine("Client disconnected");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }

        private async Task ForwardDataAsync(NetworkStream source, NetworkStream destination)
        {
            byte[] buffer = new byte[bufferSize * 1024 * 1024];
            while (true)
            {
                int bytesRead = await source.ReadAsync(buffer, 0, buffer.Length);
                if (bytesRead == 0)
                {
                    // Zero bytes means the source has finished sending. Shutting down only the
                    // send side passes that end on while reads from the destination continue.
                    destination.Socket.Shutdown(SocketShutdown.Send);
                    break;
                }

                await destination.WriteAsync(buffer, 0, bytesRead);
                // This is the time in milliseconds the chunk would take at transSpeed. For
                // example, 1,048,576 bytes at 5 gives 1,048,576,000 / 5,242,880 = 200 ms. Because
                // of integer division, reads under 5,243 bytes wait 0 ms.
                var delay = (bytesRead * 1000) / (transSpeed * 1024 * 1024);
                if (delay > 0)
                {
                    await Task.Delay(delay);
                }
            }
        }
    }
    
}
