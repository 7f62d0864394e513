// Stand-in of the HeyRed.MarkdownSharp package: Markdown.Transform hands the text on to Markdig.
namespace HeyRed.MarkdownSharp
{
    public class Markdown
    {
        public string Transform(string text)
        {
            return Markdig.Markdown.ToHtml(text ?? "");
        }
    }
}
