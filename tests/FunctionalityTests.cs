/*
 * These tests run each Functionality function against a one-connection TCP server on loopback.
 * Call starts a listener on a port the system chooses and starts Listen without awaiting it. It
 * puts that port in place of "PORT" in the input and then calls the function synchronously with
 * unmanaged buffers. The function's request is served in the background, and Call waits on
 * request.Result only after the function returns. Tests check the returned code, the raw request
 * text, the whole output buffer and the text before its first NUL.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace IrbiNet.Tests
{
    public class FunctionalityTests
    {
        /// <summary>
        /// Head ends in a blank line, so it is a complete header block, and tests append body text
        /// after it.
        /// </summary>
        private const string Head = "HTTP/1.0 200 OK\r\nContent-Type: text/plain\r\n\r\n";

        // Takes one connection on 127.0.0.1, records its request, writes the answer's parts with a
        // pause between them, then closes.
        private static async Task<string> Listen(TcpListener listener, params string[] answer)
        {
            using (var client = await listener.AcceptTcpClientAsync())
            {
                var stream = client.GetStream();
                var request = "";
                var buf = new byte[1000];
                // The request counts as finished once the text read so far ends in a blank line,
                // in LF or CRLF form; a read of zero bytes, meaning the peer closed, also ends the
                // loop.
                while (!request.EndsWith("\n\n") && !request.EndsWith("\r\n\r\n"))
                {
                    var length = await stream.ReadAsync(buf, 0, buf.Length);
                    if (length <= 0) break;
                    request += Encoding.ASCII.GetString(buf, 0, length);
                }
                for (var i = 0; i < answer.Length; i++)
                {
                    // The 300 ms pause sends later parts as separate writes, so a reader must keep
                    // reading past the first part to get them.
                    if (i > 0) await Task.Delay(300);
                    var bytes = Encoding.UTF8.GetBytes(answer[i]);
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                }
                // Stopping after one client means each Call serves exactly one connection, and
                // disposing the client closes it, which ends the response.
                listener.Stop();
                return request;
            }
        }

        // Calls a function as the host does: NUL-terminated UTF-8 in buf1, a zeroed buf2 of size bytes.
        private static (int, string, byte[], string) Call(Func<IntPtr, IntPtr, int, int> function, string data, int size, params string[] answer)
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Listen is not awaited, so it accepts the connection while the function below is
            // still blocked.
            var request = Listen(listener, answer);
            data = data.Replace("PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            var input = Encoding.UTF8.GetBytes(data + "\0");
            var buf1 = Marshal.AllocHGlobal(input.Length);
            var buf2 = Marshal.AllocHGlobal(size);
            Marshal.Copy(input, 0, buf1, input.Length);
            // Zeroing buf2 makes any byte the function did not write read back as 0.
            Marshal.Copy(new byte[size], 0, buf2, size);

            var result = function(buf1, buf2, size);
            var output = new byte[size];
            Marshal.Copy(buf2, output, 0, size);
            Marshal.FreeHGlobal(buf1);
            Marshal.FreeHGlobal(buf2);
            // The text stops at the first NUL, so "404" followed by zeros gives "404".
            var text = Encoding.UTF8.GetString(output).Split('\0')[0];

            return (result, request.Result, output, text);
        }

        [Fact]
        public void GetPageHeadSendsHeadAndReturnsHeaderBlock()
        {
            var (result, request, _, text) = Call(Functionality.GetPageHead, "127.0.0.1:PORT/path", 1000, Head);
            Assert.Equal(1, result);
            Assert.StartsWith("HEAD /path HTTP/1.0", request);
            Assert.Equal(Head, text);
        }

        [Fact]
        public void GetHttpCodeReturnsStatusCode()
        {
            var (result, _, _, text) = Call(Functionality.GetHttpCode, "127.0.0.1:PORT/", 1000, "HTTP/1.1 404 Not Found\r\n\r\n");
            Assert.Equal(1, result);
            Assert.Equal("404", text);
        }

        [Fact]
        public void GetPageContentReturnsBody()
        {
            var (result, request, _, text) = Call(Functionality.GetPageContent, "127.0.0.1:PORT/page", 1000, Head + "body text");
            Assert.Equal(1, result);
            Assert.StartsWith("GET /page HTTP/1.0", request);
            Assert.Equal("body text", text);
        }

        [Fact]
        public void ProxyGetsAbsoluteUriAndTargetHost()
        {
            // The part before "|" is where the function connects and the part after it is the
            // target, so the request line must carry an absolute URI with %20 kept and a Host
            // header naming the target.
            var (result, request, _, text) = Call(Functionality.GetPageContent, "127.0.0.1:PORT|example.test/my%20page", 1000, Head + "proxied");
            Assert.Equal(1, result);
            Assert.StartsWith("GET http://example.test/my%20page HTTP/1.0", request);
            Assert.Contains("Host: example.test", request);
            Assert.Equal("proxied", text);
        }

        [Fact]
        public void GetPageContentWithoutBlankLineReturnsZeroAndEmptyBuffer()
        {
            var (result, _, output, _) = Call(Functionality.GetPageContent, "127.0.0.1:PORT/", 100, "HTTP/1.0 200 OK\r\nno blank line");
            Assert.Equal(0, result);
            // With no blank line, the result is 0 and all 100 bytes stay zero.
            Assert.All(output, b => Assert.Equal(0, b));
        }

        [Fact]
        public void GetHttpCodeWithoutStatusLineLeavesBufferEmpty()
        {
            var (result, _, _, text) = Call(Functionality.GetHttpCode, "127.0.0.1:PORT/", 100, "garbage\r\n\r\n");
            // A response without a status line still returns 1 but writes an empty string.
            Assert.Equal(1, result);
            Assert.Equal("", text);
        }

        [Fact]
        public void RequestLinesEndInCrLf()
        {
            var (_, request, _, _) = Call(Functionality.GetHttpCode, "127.0.0.1:PORT/", 100, Head);
            // The pattern matches any LF not preceded by CR, so every line break must be CRLF.
            Assert.DoesNotMatch("[^\r]\n", request);
        }

        [Fact]
        public void GetPageContentReadsBodyWrittenAfterPause()
        {
            var (_, _, _, text) = Call(Functionality.GetPageContent, "127.0.0.1:PORT/", 1000, Head, "late body");
            Assert.Equal("late body", text);
        }

        [Fact]
        public void GetPageContentSplitsAtFirstBlankLine()
        {
            var (_, _, _, text) = Call(Functionality.GetPageContent, "127.0.0.1:PORT/", 1000, Head + "body\n\nafter blank\n");
            // Only the blank line that ends Head splits the response, so the "\n\n" inside the
            // body stays.
            Assert.Equal("body\n\nafter blank\n", text);
        }

        [Fact]
        public void LongResultIsCutBeforeLastByte()
        {
            var (_, _, output, _) = Call(Functionality.GetPageContent, "127.0.0.1:PORT/", 5, Head + "abcdefgh");
            // With size 5, "abcdefgh" keeps four bytes plus a closing NUL, which fills the buffer
            // exactly.
            Assert.Equal(Encoding.ASCII.GetBytes("abcd\0"), output);
        }
    }
}
