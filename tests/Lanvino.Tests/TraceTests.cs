using Xunit;

namespace Lanvino.Tests
{
    public class TraceTests
    {
        static readonly AddInHost X = AddInHost.Shared;

        [Fact]
        public void TracePrecedentsShowsTheCellsAFormulaReads()
        {
            X.Book(("Inputs!B1", 12.5), ("Inputs!B2", 40), ("Model!B1", "=Inputs!B1*Inputs!B2"));
            X.Select("Model!B1");
            AddInHost.PageReady("index.html");
            X.Run("trace_precedents");
            var trace = Assert.Single(X.Posted, p => p.Contains("\"trace\""));
            Assert.Contains("Inputs", trace);
            Assert.Contains("B2", trace);
        }
    }
}
