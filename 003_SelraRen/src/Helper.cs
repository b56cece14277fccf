namespace SelraRen
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;

    public static class Helper
    {
        private static readonly string[] MediaExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".svg", ".mp4", ".webm", ".ogg" };

        /// <summary>
        /// A script that stretches the page over the whole window: a picture or video shown on its own fills it,
        /// any other page loses its margins and scroll bars.
        /// </summary>
        public static string GenerateJavaScript(string url)
        {
            var isMedia = url != null && MediaExtensions.Contains(Path.GetExtension(url.Split('?')[0]).ToLowerInvariant());
            var css = isMedia
                ? "html,body{margin:0;width:100%;height:100%;overflow:hidden;background:#000}img,video{width:100vw!important;height:100vh!important;object-fit:fill}"
                : "html,body{margin:0;width:100%;height:100%;overflow:hidden}";
            return $"(function(){{var s=document.createElement('style');s.textContent='{css}';document.head.appendChild(s);}})();";
        }

        /// <summary>
        /// The links of a links file, one a line; a link that is no file stands alone.
        /// </summary>
        public static IList<string> GetLinks(string path)
        {
            if (!IsPath(path) || !File.Exists(path))
            {
                return new List<string> { path };
            }
            return File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToList();
        }

        public static bool IsUrl(string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        public static bool IsPath(string value)
        {
            return Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile;
        }

        /// <summary>
        /// Whether the file holds an RSS document (its root element is rss).
        /// </summary>
        public static bool IsRssXml(string path)
        {
            try
            {
                using (var reader = XmlReader.Create(path))
                {
                    return reader.MoveToContent() == XmlNodeType.Element && reader.LocalName == "rss";
                }
            }
            catch (Exception ex) when (ex is XmlException || ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>
        /// Plain ticker text: each line is one item, items are separated by ';'.
        /// </summary>
        public static string FixRssInput(string input)
        {
            var lines = (input ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(";", lines.Select(line => line.Trim().TrimEnd(';')).Where(line => line.Length > 0));
        }
    }
}
