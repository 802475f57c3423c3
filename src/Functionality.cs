/*
 * Fetches a URL over a raw TCP HTTP/1.0 connection and writes part of the response into a
 * caller-supplied unmanaged buffer. Each int-returning entry point reads a zero-terminated UTF-8
 * request string from buf1, optionally in the form proxy|address, and sends HEAD or GET through
 * GetContent and GetNetworkBytes. It then passes the whole answer, only its status code, or only
 * its body to SetResult, which clears buf2 and copies in at most size - 1 bytes. Nothing is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace IrbiNet
{
    public static class Functionality
    {
        /// <summary>
        /// Collects bytes up to the first zero byte and decodes them as UTF-8, so the buffer must
        /// be zero-terminated; nothing else bounds the loop short of int.MaxValue.
        /// </summary>
        public static string GetUtfString(IntPtr buf)
        {
            var bytesList = new List<byte>();
            for (var i = 0; i < int.MaxValue; i++)
            {
                var b = Marshal.ReadByte(buf, i);
                if (b == 0) break;
                bytesList.Add(b);
            }
            var str = Encoding.UTF8.GetString(bytesList.ToArray());

            return str;
        }

        /// <summary>
        /// Returns every byte the peer sends until it closes the connection, including the status
        /// line and headers, or null if the first read gets nothing. With a proxy, the TCP
        /// connection goes to the proxy and the request line carries the full absolute URI instead
        /// of only the path and query, while Host still names the target.
        /// </summary>
        public static byte[] GetNetworkBytes(string address, string proxy, string method)
        {
            if (!address.StartsWith("http://"))
                address = "http://" + address;

            var uri = new Uri(address);
            var connectUri = uri;
            var path = uri.PathAndQuery;
            var host = uri.Host;
            if (!string.IsNullOrEmpty(proxy))
            {
                if (!proxy.StartsWith("http://"))
                    proxy = "http://" + proxy;
                path = uri.AbsoluteUri;
                connectUri = new Uri(proxy);
            }

            using (var tcpClient = new TcpClient())
            {
                tcpClient.Connect(connectUri.Host, connectUri.Port);

                var networkStream = tcpClient.GetStream();
                // HTTP/1.0 makes the server close after one response.
                var sendData = string.Format("{0} {1} HTTP/1.0\r\nHost: {2}\r\n\r\n", method, path, host);
                var sendBuf = Encoding.Default.GetBytes(sendData);
                networkStream.Write(sendBuf, 0, sendBuf.Length);

                // Reads in 10000-byte chunks and appends each chunk to the MemoryStream until Read
                // returns 0, so a response of any length is gathered.
                var answerBuf = new byte[10000];
                var length = networkStream.Read(answerBuf, 0, answerBuf.Length);
                if (length <= 0) return null;
                var answer = new MemoryStream();
                while (length > 0)
                {
                    answer.Write(answerBuf, 0, length);
                    length = networkStream.Read(answerBuf, 0, answerBuf.Length);
                }

                return answer.ToArray();
            }
        }

        /// <summary>
        /// A request string such as proxy:8080|site/page is split at '|' into proxy and address;
        /// anything after a second '|' is ignored.
        /// </summary>
        public static byte[] GetContent(IntPtr buf, string method)
        {
            var str = GetUtfString(buf);
            string proxy = null;
            if (str.Contains('|'))
            {
                var strs = str.Split('|');
                proxy = strs[0];
                str = strs[1];
            }
            var content = GetNetworkBytes(str, proxy, method);

            return content;
        }

        public static void SetResult(IntPtr buf, int size, byte[] result)
        {
            // Zeroing the whole buffer first means a null result leaves an empty string, and any
            // shorter result stays zero-terminated.
            var data = new byte[size];
            Marshal.Copy(data, 0, buf, size);

            if (result == null) return;
            // Anything longer than the caller's buffer is cut at size - 1 bytes, so a terminating
            // zero always stays.
            size = Math.Min(result.Length, size - 1);
            Marshal.Copy(result, 0, buf, size);
        }

        /// <summary>
        /// Returns the status code digits from the first line, so HTTP/1.1 404 Not Found gives the
        /// bytes of 404. It returns null when there is no LF or the LF is the first byte, and empty
        /// bytes when the line does not match.
        /// </summary>
        public static byte[] GetHttpCode(byte[] answer)
        {
            if (answer == null) return null;
            var k = Array.IndexOf(answer, (byte)0xa);
            if (k <= 0) return null;
            var line = Encoding.ASCII.GetString(answer, 0, k).Trim();

            var regex = new Regex(@"^HTTP/\d\.\d (?<code>\d+)");
            var match = regex.Match(line);
            var code = match.Groups["code"].Value;

            return Encoding.ASCII.GetBytes(code);
        }

        /// <summary>
        /// Finds the first position of small in big by brute force. It returns -1 when small is
        /// absent, and a negative length difference when small is longer than big, so callers test
        /// for &lt; 0.
        /// </summary>
        public static int FindArray(byte[] big, byte[] small)
        {
            var len = big.Length - small.Length;
            if (len < 0) return len;
            for (var j = 0; j <= len; j++)
            {
                var ok = true;
                for (var i = 0; i < small.Length; i++)
                {
                    if (big[j + i] != small[i])
                    {
                        ok = false;
                        break;
                    }
                }
                if (ok) return j;
            }
            return -1;
        }

        public static int GetPageHead(IntPtr buf1, IntPtr buf2, int size)
        {
            var result = GetContent(buf1, "HEAD");
            SetResult(buf2, size, result);

            // Reports 1 even when no response arrived and buf2 was only cleared.
            return 1;
        }

        public static int GetHttpCode(IntPtr buf1, IntPtr buf2, int size)
        {
            var result = GetContent(buf1, "HEAD");
            result = GetHttpCode(result);
            SetResult(buf2, size, result);

            return 1;
        }

        public static int GetPageContent(IntPtr buf1, IntPtr buf2, int size)
        {
            var buffer = GetContent(buf1, "GET");
            if (buffer == null) return 0;
            var separatorLength = 2;
            // Header and body are split at the first blank line, LF LF or CR LF CR LF;
            // for a 100-byte buffer with CR LF CR LF at 40 the body is bytes 44 to 99, 56 bytes.
            var index = FindArray(buffer, new byte[] { 0xa, 0xa });
            var crLfIndex = FindArray(buffer, new byte[] { 0xd, 0xa, 0xd, 0xa });
            // The CR LF CR LF form wins when it occurs before any LF LF, so the skipped length
            // matches the separator actually found.
            if (crLfIndex >= 0 && (index < 0 || crLfIndex < index))
            {
                index = crLfIndex;
                separatorLength = 4;
            }
            // With no blank line, as with no response above, the method returns 0 and never writes
            // to buf2.
            if (index < 0) return 0;
            var len = (buffer.Length - index) - separatorLength;
            var realAnswerBuf = new byte[len];
            Array.Copy(buffer, index + separatorLength, realAnswerBuf, 0, len);

            SetResult(buf2, size, realAnswerBuf);

            return 1;
        }
    }
}
