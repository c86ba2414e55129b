/*
 * Picks a font size from a fixed ladder of sizes, or trims text with an ellipsis, so that text
 * fits a given box. Both methods work by setting properties on one shared TextBlock and reading
 * back its measured size. FitTextWithFontSize walks down the ladder from the largest size not
 * above the maximum, until the text fits or the next step would fall under the minimum.
 * FitTextWithEllipsis removes words or characters from the end until the text fits. Because the
 * TextBlock is shared, each call leaves its text, font size and wrapping changed for the next
 * call.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SnapSwitch.Controls
{
    public static class TextMeasurer
    {
        private readonly static double[] fontSizes;
        private readonly static double[] fontSizeBuffer;
        public readonly static double MinFontSize;
        public readonly static double MaxFontSize;

        private static TextBlock textBlock;

        static TextMeasurer()
        {
            // "Magical" measurements done empirically. Sigh.
            fontSizes = new double[] { 10, 12, 14, 16, 18, 20, 22, 24, 28, 32, 36, 40, 48, 52, 56, 64, 72, 80, 96, 120 };
            // Each entry scales the size at the same index in fontSizes while wrapped text is
            // probed, so the two arrays must stay the same length and in step; for example, index
            // 8 probes 28 at 28 × 1.49 = 41.72.
            fontSizeBuffer = new double[] { 1, 1, 1.04, 1.09, 1.15, 1.22, 1.3, 1.39, 1.49, 1.6, 1.72, 1.85, 1.99, 2.06, 2.14, 2.3, 2.47, 2.65, 2.84, 3.04 };

            MinFontSize = fontSizes.First();
            MaxFontSize = fontSizes.Last();

            textBlock = new TextBlock();
        }

        public static double FitTextWithFontSize(Size size, string text, TextWrapping textWrapping, double minFontSize, double maxFontSize)
        {
            try
            {
                int i = fontSizes.Length - 1;

                // Starts at the largest size and steps down past every size above maxFontSize; for
                // a maximum of 30 it stops at index 8, which is 28.
                while (fontSizes[i] > maxFontSize)
                    --i;

                if (textWrapping == TextWrapping.Wrap)
                {
                    string budgetSubString;

                    // For wrapped text longer than 10 characters, only the longest word split on
                    // spaces or line breaks is probed, padded to at least 10 characters; "turn on
                    // the kitchen lights" gives "kitchen", padded to "kitchenaaa".
                    if (text.Length <= 10)
                    {
                        budgetSubString = text;
                    }
                    else
                    {
                        string[] words = text.Split(' ', '\r', '\n');
                        budgetSubString = words.OrderByDescending(word => word.Length).First();
                        while (budgetSubString.Length < 10)
                        {
                            budgetSubString = budgetSubString + 'a'; // 'a' typically has same width as a space. We might want longer words to wrap less.
                        }
                    }

                    textBlock.TextWrapping = TextWrapping.NoWrap;
                    textBlock.Text = budgetSubString;
                    textBlock.FontSize = fontSizes[i] * fontSizeBuffer[i];

                    Size desiredSize = new Size(textBlock.ActualWidth, textBlock.ActualHeight);

                    // Shrinks the size until that single unwrapped word fits the box, stopping at
                    // index 0 or before a size that would fall under minFontSize.
                    while (i > 0 && (desiredSize.Height >= size.Height || desiredSize.Width >= size.Width))
                    {
                        if (fontSizes[i - 1] < minFontSize)
                            break;

                        --i;
                        textBlock.FontSize = fontSizes[i] * fontSizeBuffer[i];

                        desiredSize = new Size(textBlock.ActualWidth, textBlock.ActualHeight);
                    }

                    // The full text then goes in with wrapping on, so the second loop carries on
                    // down from the size the word probe reached.
                    textBlock.TextWrapping = TextWrapping.Wrap;
                    textBlock.Text = text;
                }
                else
                {
                    textBlock.Text = text;
                    textBlock.FontSize = fontSizes[i];
                }

                Size textSize = new Size(textBlock.ActualWidth, textBlock.ActualHeight);

                while (i > 0 && (textSize.Height >= size.Height || textSize.Width >= size.Width))
                {
                    if (fontSizes[i - 1] < minFontSize)
                        break;

                    --i;
                    // Wrapped text keeps the buffer factor while unwrapped text uses the plain
                    // size; either way the method returns the unscaled ladder size.
                    textBlock.FontSize = fontSizes[i] * (textWrapping == TextWrapping.Wrap ? fontSizeBuffer[i] : 1);

                    textSize = new Size(textBlock.ActualWidth, textBlock.ActualHeight);
                }

                return fontSizes[i];
            }
            catch (Exception)
            {
                // On any exception the midpoint of the bounds is returned, so bounds of 12 and 40
                // give 26.
                return (minFontSize + maxFontSize) / 2;
            }
        }

        public static string FitTextWithEllipsis(Size size, string text, TextWrapping textWrapping, double fontSize, bool wordEllipsis)
        {
            try
            {
                bool wrap = (textWrapping == TextWrapping.Wrap);

                // Wrapped text is measured at the box width with unlimited height and is compared
                // on height; single-line text is measured at unlimited width and is compared on
                // width.
                Size measurementSize = wrap
                    ? new Size(size.Width, double.PositiveInfinity)
                    : new Size(double.PositiveInfinity, size.Height);

                string trimmedText = text;
                if (!wrap)
                {
                    // Replace all new lines with spaces, because the only meaningful text
                    // to display on a single lined TextBlock is text in the first row.
                    trimmedText = trimmedText.Replace('\r', ' ').Replace('\n', ' ');
                }

                textBlock.FontSize = fontSize;
                textBlock.TextWrapping = textWrapping;
                textBlock.Text = trimmedText;
                textBlock.Measure(measurementSize);

                Size desiredSize = textBlock.DesiredSize;

                while (wrap ? desiredSize.Height > size.Height : desiredSize.Width > size.Width)
                {
                    // With wordEllipsis, each pass cuts from the last space onward, and once no
                    // space is left it drops one character at a time; a too-wide "Living room
                    // lamp" becomes "Living room…", then "Living…".
                    int lastSpace = trimmedText.LastIndexOf(' ');

                    if (wordEllipsis && lastSpace >= 0)
                        trimmedText = trimmedText.Substring(0, lastSpace);
                    else
                        trimmedText = trimmedText.Substring(0, trimmedText.Length - 1);

                    textBlock.Text = trimmedText + "…";
                    // When nothing is left, the lone "…" is returned whether or not it fits.
                    if (trimmedText.Length == 0)  // Make sure we do not enter an infinite loop
                        break;

                    textBlock.Measure(measurementSize);
                    desiredSize = textBlock.DesiredSize;
                }

                // If the text fitted at the start, the loop never ran and the text is returned
                // without an ellipsis, with line breaks already turned into spaces for single-line
                // text.
                return textBlock.Text;
            }
            catch (Exception)
            {
                return text;
            }
        }
    }
}
