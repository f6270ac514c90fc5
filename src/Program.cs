/*
 * Reads one length-prefixed JSON message from standard input, takes its url field and opens that
 * URL with a system launcher. OpenStandardStreamIn returns the message text, GetUrl parses it into
 * an XML tree and reads the url element, and Main picks the launcher from the URL text. Main waits
 * for the launched process to exit before returning.
 */
using System;
using System.Text;
using System.IO;
using System.Diagnostics;

namespace minevia
{
    class Program
    {
        static void Main(string[] args)
        {
            // An empty url ends the program without starting any process.
            string url = GetUrl(OpenStandardStreamIn());

            if (!string.IsNullOrEmpty(url))
            {
                Uri deploymentUri;
                // This is a substring check, not a suffix check, so ".application" anywhere wins
                // over ".vsto"; for example "x.application?f=a.vsto" takes this branch.
                if (url.Contains(".application"))
                {
                    // Text that is not an absolute URI ends the program silently.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out deploymentUri))
                        return;

                    using (Process process = new Process())
                    {
                        process.StartInfo = new ProcessStartInfo("rundll32.exe", "dfshim.dll,ShOpenVerbApplication " + deploymentUri.AbsoluteUri);
                        process.Start();
                        process.WaitForExit();
                    }
                }
                else if (url.Contains(".vsto"))
                {
                    using (Process process = new Process())
                    {
                        // Inner double quotes become %22 and the whole URL is wrapped in quotes,
                        // so it is passed as one argument.
                        var info = new ProcessStartInfo()
                        {
                            FileName = "iexplore.exe",
                            Arguments = "\"" + url.Replace("\"", "%22") + "\"",
                        };

                        process.StartInfo = info;
                        process.Start();
                        process.WaitForExit();
                    }
                }
            }
        }

        private static string GetUrl(string json)
        {
            byte[] byteArray = Encoding.UTF8.GetBytes(json);
            // The reader maps the JSON object to an XML root, and each member becomes a child
            // element with the member's name.
            var reader = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(byteArray, new System.Xml.XmlDictionaryReaderQuotas());
            if (reader != null)
            {
                var jsonObj = System.Xml.Linq.XElement.Load(reader);
                // With no url member, Element returns null, so reading Value throws a
                // NullReferenceException.
                if (jsonObj != null)
                    return jsonObj.Element("url").Value;
            }

            return String.Empty;
        }

        private static string OpenStandardStreamIn()
        {
            Stream stdin = Console.OpenStandardInput();

            int length = 0;
            byte[] bytes = new byte[4];
            // The first four bytes give the body length in the machine's byte order; bytes
            // 0x10,0,0,0 on little-endian give 16.
            stdin.Read(bytes, 0, 4);
            length = System.BitConverter.ToInt32(bytes, 0);

            byte[] input = new byte[length];
            // Reads exactly length bytes one at a time; at end of stream ReadByte returns -1,
            // which is stored as 255.
            for (int i = 0; i < length; i++)
            {
                input[i] = (byte)stdin.ReadByte();
            }

            return Encoding.UTF8.GetString(input);
        }
    }
}
