/*
 * Holds a form's item links, file name, and optional RSS ticker and border settings, which default
 * to null.
 */
namespace SelraRen.DTOs
{
    using SelraRen.Models;
    using System.Collections.Generic;

    public class MclFormBaseDTO
    {
        public List<ItemLink> Data { get; set; }
        public string File { get; set; }
        public RssTickerSettings RssTickerSettings { get; set; } = null;
        public BordersSettings Borders { get; set; } = null;
    }
}
