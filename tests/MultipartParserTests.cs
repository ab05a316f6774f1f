/*
 * Feeds a fixed multipart byte stream through MultipartParser with the boundary "frame" and
 * records each part it reports, as its content type followed by its body text. The same stream is
 * parsed whole and then byte by byte, and both runs must give the same three parts.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using HipEye;
using Xunit;

namespace HipEye2.Tests
{
    public class MultipartParserTests
    {
        // Two parts with Content-Length, then one that ends at the next delimiter.
        private static readonly byte[] Stream = Encoding.ASCII.GetBytes(
            "--frame\r\nContent-Type: image/jpeg\r\nContent-Length: 5\r\n\r\nfirst\r\n" +
            "--frame\r\nContent-Type: text/plain\r\nContent-Length: 10\r\n\r\nsec--frame\r\n" +
            "--frame\r\nContent-Type: text/plain\r\n\r\nthird\r\n--frame\r\n");

        /// <summary>
        /// The header is sent as Content-Type but is looked up here with a lowercase key.
        /// </summary>
        private static List<string> Parse(params byte[][] chunks)
        {
            List<string> parts = new List<string>();
            MultipartParser parser = new MultipartParser("frame");
            parser.ResponseReady += (sender, e) => parts.Add(e.Headers["content-type"] + " " + new StreamReader(e.ContentStream).ReadToEnd());
            foreach(byte[] chunk in chunks)
                parser.ParseMultipartContent(chunk);
            return parts;
        }

        [Fact]
        public void PartsComeOutWholeAndInOrderWhereverTheChunksAreCut()
        {
            // "sec--frame" is exactly the 10 bytes its Content-Length names, so the delimiter text
            // inside it must stay in the body. The third part has no length and ends at the next
            // "--frame".
            string[] expected = { "image/jpeg first", "text/plain sec--frame", "text/plain third" };

            Assert.Equal(expected, Parse(Stream));

            // One byte per chunk means the parser must carry partly read delimiters, headers and
            // bodies from one call to the next.
            byte[][] bytes = new byte[Stream.Length][];
            for(int i = 0; i < Stream.Length; i++)
                bytes[i] = new byte[] { Stream[i] };
            Assert.Equal(expected, Parse(bytes));
        }
    }
}
