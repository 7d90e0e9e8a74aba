// Stand-in for the HttpMultipartParser package: the multipart parser members that Forma calls.
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace HttpMultipartParser
{
    public class FilePart
    {
        public string Name { get; set; }
        public Stream Data { get; set; }
    }

    public class MultipartFormDataParser
    {
        public IReadOnlyList<FilePart> Files { get; private set; }

        // The boundary is taken from the body's first line ("--boundary"); every named part is kept
        // as raw bytes.
        public static MultipartFormDataParser Parse(Stream stream)
        {
            var body = new MemoryStream();
            stream.CopyTo(body);
            var bytes = body.ToArray();
            int end = System.Array.IndexOf(bytes, (byte)'\n');
            var boundary = Encoding.ASCII.GetString(bytes, 0, end < 0 ? bytes.Length : end).Trim().Substring(2);
            body.Position = 0;
            var reader = new MultipartReader(boundary, body) { BodyLengthLimit = null };
            var files = new List<FilePart>();
            MultipartSection section;
            while ((section = reader.ReadNextSectionAsync().GetAwaiter().GetResult()) != null)
            {
                if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var cd)) continue;
                var name = HeaderUtilities.RemoveQuotes(cd.Name).Value;
                if (string.IsNullOrEmpty(name)) continue;
                var data = new MemoryStream();
                section.Body.CopyTo(data);
                data.Position = 0;
                // Every part with a name goes into Files, even one with no filename;
                // HttpMultipartParser puts parts without a filename into Parameters instead.
                files.Add(new FilePart { Name = name, Data = data });
            }
            return new MultipartFormDataParser { Files = files };
        }
    }
}
