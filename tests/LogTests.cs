/*
 * Tests Form1's static log helpers directly. Received opens a one-shot HTTP listener on the
 * loopback address, points Form1.siteurl at it and runs ErrLogPost on a worker task. It then
 * parses the request line and headers, reads exactly Content-Length characters of body, answers
 * 200 and waits for the post to finish. Parallel runs are disabled because these tests change the
 * shared siteurl and the process's current directory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace garnovex.Tests
{
    public class LogTests
    {
        // Points Form1.siteurl at a listener on 127.0.0.1 that answers 200, and returns the body that ErrLogPost sends.
        static string Received(string setups, string poststr = "")
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Form1.siteurl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/";
            // ErrLogPost runs on another task because it waits for the response that this thread
            // writes.
            Task post = Task.Run(() => Form1.ErrLogPost(setups, poststr));
            using (TcpClient client = listener.AcceptTcpClient())
            using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            {
                Assert.StartsWith("POST /user/pcapp/errlogtxt.php ", reader.ReadLine());
                int length = 0;
                // ReadLine strips CRLF, so the empty line marks the end of the headers.
                for (string line; (line = reader.ReadLine()) != "";)
                {
                    if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                    {
                        // 15 is the length of "Content-Length:", and int.Parse accepts the leading
                        // space that remains.
                        length = int.Parse(line.Substring(15));
                    }
                }
                var body = new char[length];
                reader.ReadBlock(body, 0, length);
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n");
                client.GetStream().Write(answer, 0, answer.Length);
                // Waiting here surfaces any exception from the post before the next call changes
                // siteurl.
                post.Wait();
                listener.Stop();
                return new string(body);
            }
        }

        [Fact]
        public void ErrLogPostSendsKeyVersionAndFlattenedText()
        {
            Assert.Equal("auto=ok&value=1.0.0.0&v=", Received("auto"));
            string text = "line one\r\nline two\n" + new string('x', 1000);
            // Worked example: "\r\n" becomes two spaces and "\n" becomes one, giving 10 + 9 + 1000
            // = 1019 characters, of which the first 1000 are expected.
            Assert.Equal("garnovex=ok&value=1.0.0.0&v=" + ("line one  line two " + new string('x', 1000)).Substring(0, 1000),
                Received("garnovex", text));
            string whole = new string('y', 1006);
            // A 1006-character text with no line breaks is expected to arrive whole.
            Assert.Equal("garnovex=ok&value=1.0.0.0&v=" + whole, Received("garnovex", whole));
        }

        [Fact]
        public void WriteLogTestAppendsTheFirstLineToTheDaysLog()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string before = Directory.GetCurrentDirectory();
            // The log path has backslashes, and where it is not rooted it resolves under the
            // current directory, so the test runs in a temporary folder.
            Directory.SetCurrentDirectory(folder);
            try
            {
                Form1.WriteLogTest("User.login Users\r\nsecond line");
                Form1.WriteLogTest("ok");
                Form1.WriteLogTest("Users done");
                string log = @"c:\templog\" + DateTime.Now.ToString("yyyyMM") + @"\log" + DateTime.Now.ToString("dd") + ".log";
                string[] lines = File.ReadAllLines(log);
                // "ok" is expected to write nothing, and only the first line of the multi-line
                // message is kept.
                Assert.Equal(2, lines.Length);
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d---login  $", lines[0]);
                Assert.EndsWith("---Users done", lines[1]);
            }
            finally
            {
                // The old directory is restored first so that the temporary folder is not in use
                // when it is deleted.
                Directory.SetCurrentDirectory(before);
                Directory.Delete(folder, true);
            }
        }
    }
}
