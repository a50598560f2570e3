/*
 * Checks the embedded brand images and the localized release notes. Tray icons must come back at
 * the requested width for each taskbar theme. The header must be a 256-pixel square with a
 * transparent corner and an opaque centre. The house list must paint its fallback state cell, and
 * the notes must follow the chosen language.
 */
using System.Drawing;
using Xunit;

using static FenveBex.Tests.Harness;

namespace FenveBex.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void TrayIconsLoadForBothTaskbarThemes()
        {
            using (Icon dark = BrandIcon.LoadTray(false, 16), light = BrandIcon.LoadTray(true, 20))
            {
                Assert.Equal(16, dark.Width);
                Assert.Equal(20, light.Width);
            }
        }

        [Fact]
        public void HeaderLoadsAt256WithTransparentCorner()
        {
            using (Bitmap header = BrandIcon.LoadHeader())
            {
                Assert.Equal(new Size(256, 256), header.Size);
                Assert.Equal(0, header.GetPixel(0, 0).A);
                Assert.True(header.GetPixel(128, 128).A > 200);
            }
        }

        [Fact]
        public void HouseListDrawsTheFallbackStateCellFromTheSprite()
        {
            Dashboard dashboard = Bare();
            // The cell index comes from the widget's own mapping for the text "desconhecido", so
            // the drawing check follows whichever cell it picks rather than a fixed number.
            int cell = (int)Call(dashboard, "HouseStateMark", "desconhecido");
            using (var bitmap = new Bitmap(24, 24))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                Assert.True((bool)Call(dashboard, "DrawHouseMark", g, cell, new RectangleF(0, 0, 24, 24)));
                // A near-opaque centre pixel shows the cell was really painted, not only reported
                // as drawn.
                Assert.True(bitmap.GetPixel(12, 12).A > 200);
            }
        }

        [Theory]
        [InlineData("pt", "página Casa")]
        [InlineData("en", "House page")]
        [InlineData("ja", "ホーム画面")]
        public void ReleaseNotesAreReadInTheChosenLanguage(string language, string words)
        {
            Dashboard dashboard = Bare();
            // Each row sets the language directly, then expects the same version heading first and
            // a phrase that only that language's notes contain.
            SetField(dashboard, "preferredLanguage", language);
            string notes = (string)Call(dashboard, "PainelNotes");
            Assert.StartsWith("GeControl 5.2.0", notes);
            Assert.Contains(words, notes);
        }
    }
}
