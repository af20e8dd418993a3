// Stand-in for the phone platform's text elements: a TextBlock holds its inlines, each run its
// text and weight.
using System.Collections.Generic;
using System.Windows.Documents;

namespace System.Windows
{
    public struct FontWeight
    {
        readonly int weight;

        internal FontWeight(int weight)
        {
            this.weight = weight;
        }
    }

    public static class FontWeights
    {
        public static FontWeight Bold { get { return new FontWeight(700); } }
    }
}

namespace System.Windows.Documents
{
    public abstract class Inline
    {
    }

    public class Run : Inline
    {
        public string Text { get; set; }
        public FontWeight FontWeight { get; set; }
    }

    public class InlineCollection : List<Inline>
    {
    }
}

namespace System.Windows.Controls
{
    public class TextBlock
    {
        public InlineCollection Inlines { get; } = new InlineCollection();
    }
}

namespace System.Windows.Media
{
    /// <summary>
    /// The platform's Color has public A, R, G and B properties; this one keeps its channels
    /// private and unreadable.
    /// </summary>
    public struct Color
    {
        readonly byte a, r, g, b;

        Color(byte a, byte r, byte g, byte b)
        {
            this.a = a;
            this.r = r;
            this.g = g;
            this.b = b;
        }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color(a, r, g, b);
        }
    }
}
