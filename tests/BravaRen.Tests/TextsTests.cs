using System.Globalization;
using Xunit;

namespace BravaRen
{
    public class TextsTests
    {
        [Fact]
        public void RussianForARussianUiEnglishForEveryOther()
        {
            var ru = Texts.For(new CultureInfo("ru-RU"));
            var en = Texts.For(new CultureInfo("de-DE"));

            Assert.Equal("Установить", ru.Install);
            Assert.Equal("Install", en.Install);

            foreach (var texts in new[] { ru, en })
            {
                Assert.All(typeof(Texts).GetProperties(), p => Assert.False(string.IsNullOrEmpty((string)p.GetValue(texts)), p.Name));
                Assert.Contains("D:", texts.DiskSub("D"));
            }
        }
    }
}
