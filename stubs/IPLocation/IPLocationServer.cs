// Stand-in, not the real IP location service: answers GET ?template=... with the template's
// <IP>, <COUNTRY>, <COUNTRYSHORT>, <REGION>, <CITY> and <ISP> filled in for the caller's address,
// looked up in a CSV file of address ranges, inside the <a ...>...</a> that IPHelper reads.
// Start: mono IPLocation.exe --port N [--data ranges.csv]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs.IPLocation
{
    public sealed class IPLocationServer
    {
        private readonly HttpListener mListener = new HttpListener();
        private readonly string[][] mRanges;

        public IPLocationServer(int pPort, string pDataFile)
        {
            mListener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", pPort));
            mRanges = File.ReadAllLines(pDataFile).Where(l => l.Length > 0 && !l.StartsWith("#")).Select(l => l.Split(',')).ToArray();
        }

        public static void Main(string[] args)
        {
            int port = 8081;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ranges.csv");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--data") data = args[i + 1];
            }
            new IPLocationServer(port, data).Start();
            Console.WriteLine("IP location stand-in listening on http://127.0.0.1:{0}/", port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mListener.Start();
            new Thread(() =>
            {
                while (mListener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = mListener.GetContext(); }
                    catch (Exception) { return; }
                    Answer(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { mListener.Stop(); }

        private void Answer(HttpListenerContext pContext)
        {
            IPAddress address = pContext.Request.RemoteEndPoint.Address;
            string[] range = mRanges.FirstOrDefault(r => Compare(IPAddress.Parse(r[0]), address) <= 0 && Compare(address, IPAddress.Parse(r[1])) <= 0)
                             ?? new[] { string.Empty, string.Empty, "-", "-", "-", "-", "-" };
            string text = (pContext.Request.QueryString["template"] ?? string.Empty)
                .Replace("<IP>", address.ToString()).Replace("<COUNTRYSHORT>", range[3]).Replace("<COUNTRY>", range[2])
                .Replace("<REGION>", range[4]).Replace("<CITY>", range[5]).Replace("<ISP>", range[6]);
            byte[] body = Encoding.UTF8.GetBytes(string.Format("<a href=\"http://127.0.0.1/\">{0}</a>", WebUtility.HtmlEncode(text)));
            pContext.Response.ContentType = "text/html; charset=utf-8";
            pContext.Response.OutputStream.Write(body, 0, body.Length);
            pContext.Response.Close();
        }

        private static int Compare(IPAddress pLeft, IPAddress pRight)
        {
            byte[] left = pLeft.GetAddressBytes(), right = pRight.GetAddressBytes();
            for (int i = 0; i < Math.Min(left.Length, right.Length); i++)
                if (left[i] != right[i]) return left[i].CompareTo(right[i]);
            return left.Length.CompareTo(right.Length);
        }
    }
}
