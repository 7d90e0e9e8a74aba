using System.Linq;
using Forma;
using Xunit;

namespace FormaTests
{
    public class FormaClientTests
    {
        [Fact]
        public void FetchesTheExampleProposalTree()
        {
            var fetcher = ProposalTreeFetcher.Fetch(SignIn.Client(), "pro_example", "example-proposal");
            Assert.Equal("proposal", fetcher.Root.Properties.Category);
            Assert.Contains(fetcher.ElementsByUrn.Values, e => e.Properties.Category == "terrain");
            var terrain = fetcher.ElementsByUrn.Values.First(e => e.Properties.Category == "terrain");
            Assert.NotNull(fetcher.GetBlobBytes(terrain.Representations["volumeMesh"].BlobId));
            Assert.True(fetcher.AnyElementBlockedByLicense);
        }
    }
}
