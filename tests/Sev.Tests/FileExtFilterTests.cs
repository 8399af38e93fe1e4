using Xunit;

namespace Sev.Tests
{
    public class FileExtFilterTests
    {
        [Fact]
        public void Placeholder() { }
    }
}
