/*
 * Dispose runs after each test and puts the language back to 0, because the tests assign Lang
 * directly.
 */
using App.NativeInterop;
using Xunit;

namespace ShiftConvert.Tests
{
    public class TextTests : System.IDisposable
    {
        public void Dispose() { Localization.SetLanguage(0); }

        [Fact]
        public void SizesAndNounsFollowTheLanguage()
        {
            Localization.Lang = 0;
            Assert.Equal("1.5 MB", ConversionPlanner.FormatFileSize(1572864));
            // Even zero bytes shows as 1 KB, and 2147483648 bytes shows as 2.0 GB, so units step
            // by 1024.
            Assert.Equal("1 KB", ConversionPlanner.FormatFileSize(0));
            Assert.Equal("2.0 GB", ConversionPlanner.FormatFileSize(2147483648));
            Assert.Equal("files", Localization.FileNoun(2));
            Localization.Lang = 1;
            Assert.Equal("1,5 МБ", ConversionPlanner.FormatFileSize(1572864));
            Assert.Equal("150 МБ", ConversionPlanner.FormatFileSize(157286400));
            // Russian nouns take three forms by count: 21 takes the singular, 3 the few form, and
            // 12 the many form.
            Assert.Equal("файл", Localization.FileNoun(21));
            Assert.Equal("файла", Localization.FileNoun(3));
            Assert.Equal("файлов", Localization.FileNoun(12));
        }

        [Fact]
        public void TableLanguagesFallBackToEnglish()
        {
            Localization.Lang = 4;
            Assert.Equal("Speichern", Localization.Translate("Сохранить", "Save"));
            // With no entry in language 4's table, Translate falls back to the English text.
            Assert.Equal("No such entry", Localization.Translate("Нет такого", "No such entry"));
        }

        [Fact]
        public void LanguageIsSavedAndClampedOnLoad()
        {
            Localization.SetLanguage(3);
            Localization.Lang = 0;
            Localization.LoadLanguage();
            Assert.Equal(3, Localization.Lang);
            // 42 is saved as given and is clamped to the last language index only on load.
            Localization.SetLanguage(42);
            Localization.LoadLanguage();
            Assert.Equal(Localization.Names.Length - 1, Localization.Lang);
        }
    }
}
