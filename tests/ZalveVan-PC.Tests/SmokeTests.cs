using System.Drawing;
using Xunit;

namespace GalreTo.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Builds()
        {
            var button = new RoundedButton("A", 4, Color.Red, Color.White);
            Assert.Equal("A", button.Text);
        }
    }
}
