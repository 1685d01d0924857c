using System;
using System.IO;
using System.Text;
using Xunit;
using R = App.Localization.StringResources;
using F = LiveArrangerStudio.Tests.StudioFixture;

namespace LiveArrangerStudio.Tests
{
    /// <summary>The file server on 127.0.0.1:3000 (Bootstrap.HandleHttpClient), rooted at the folder Main passes as exeDir.</summary>
    [Collection("Studio")]
    public class FileServerTests
    {
        private const int Port = 3000;
        public FileServerTests(StudioFixture s) { }

        private static string Response(string status, string mime, string body) =>
            R.GetString226() + status + R.GetString227() + mime + R.GetString228() + Encoding.UTF8.GetByteCount(body) + R.GetString229() + body;

        [Fact]
        public void Ping_path_is_answered_with_the_ping_body()
        {
            Assert.Equal(Response(R.GetString233(), R.GetString212(), R.GetString232()),
                F.Send(Port, "GET " + R.GetString231() + "?t=1 X\r\n\r\n"));
        }

        [Fact]
        public void Unknown_path_falls_back_to_the_index_file_or_404_when_it_is_missing()
        {
            string index = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, R.GetString185());
            string request = "GET /no/such/file.js X\r\n\r\n";
            try
            {
                if (File.Exists(index)) File.Delete(index);
                Assert.Equal(Response(R.GetString234(), R.GetString235(), R.GetString234()), F.Send(Port, request));

                File.WriteAllText(index, "<p>index</p>");
                // The index name has no extension, so MimeFor gives its default type (GetString184).
                Assert.Equal(Response(R.GetString233(), R.GetString184(), "<p>index</p>"), F.Send(Port, request));
            }
            finally { File.Delete(index); }
        }
    }
}
