using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BELRABEX.DownloadManager.Lib.Tests
{
    /// <summary>
    /// A small HTTP/1.1 file server on 127.0.0.1 for the tests. It answers HEAD and GET with
    /// Content-Length, Accept-Ranges and byte ranges ("bytes=N-"), and serves a request sent to it
    /// as a proxy (an absolute URL) by that URL's path. Unknown paths answer 404.
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly ConcurrentDictionary<string, byte[]> files = new ConcurrentDictionary<string, byte[]>();

        /// <summary>
        /// Milliseconds between the 8 KB chunks of a body, so that a download can be caught part way.
        /// </summary>
        public int ChunkDelay;

        /// <summary>
        /// Milliseconds before any answer.
        /// </summary>
        public int ResponseDelay;

        /// <summary>
        /// Answers a ranged request with the whole file and no Accept-Ranges, as a server without
        /// range support does.
        /// </summary>
        public bool IgnoreRanges;

        /// <summary>
        /// When set, the next GET is sent without Content-Length and closed after this many bytes.
        /// </summary>
        public int CutAt;

        /// <summary>
        /// "METHOD /path User-Agent" of every request, in order.
        /// </summary>
        public readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();

        public TestServer()
        {
            this.listener.Start();
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public string BaseUrl
        {
            get { return "http://127.0.0.1:" + ((IPEndPoint)this.listener.LocalEndpoint).Port + "/"; }
        }

        public byte[] AddFile(string name, int size)
        {
            byte[] bytes = new byte[size];
            new Random(size).NextBytes(bytes);
            this.files[name] = bytes;
            return bytes;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = this.listener.AcceptTcpClient();
                    new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is InvalidOperationException)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    string[] requestLine = reader.ReadLine().Split(' ');
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                    {
                        headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                    }

                    string path = new Uri(new Uri(this.BaseUrl), requestLine[1]).AbsolutePath;
                    headers.TryGetValue("User-Agent", out string userAgent);
                    this.Requests.Enqueue(requestLine[0] + " " + path + " " + userAgent);
                    Thread.Sleep(this.ResponseDelay);

                    string status = "200 OK", contentRange = "";
                    long start = 0;
                    if (!this.files.TryGetValue(path.TrimStart('/'), out byte[] body))
                    {
                        status = "404 Not Found";
                        body = new byte[0];
                    }
                    else if (!this.IgnoreRanges && headers.TryGetValue("Range", out string range))
                    {
                        start = long.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
                        status = "206 Partial Content";
                        contentRange = "Content-Range: bytes " + start + "-" + (body.Length - 1) + "/" + body.Length + "\r\n";
                    }

                    long end = requestLine[0] == "GET" && this.CutAt > 0 ? Interlocked.Exchange(ref this.CutAt, 0) : body.Length;
                    stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\n" + contentRange + (end < body.Length ? "" : "Content-Length: " + (body.Length - start) + "\r\n")
                        + (this.IgnoreRanges ? "" : "Accept-Ranges: bytes\r\n") + "Connection: close\r\n\r\n"));
                    for (long i = start; requestLine[0] == "GET" && i < end; i += 8192)
                    {
                        Thread.Sleep(this.ChunkDelay);
                        stream.Write(body, (int)i, (int)Math.Min(8192, end - i));
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is NullReferenceException)
                {
                    // The client went away, as a paused or stopped download does, or the server was stopped.
                }
            }
        }

        public void Dispose()
        {
            this.listener.Stop();
        }
    }
}
