/*
 * One playlist entry: a link with a zoom level, optional duration, refresh interval and inner-item
 * duration, and a list of nested inner links.
 */
namespace SelraRen.Models
{
    using System;
    using System.Collections.Generic;

    public class ItemLink
    {
        public string Link { get; set; }
        public int ZoomLevel { get; set; }
        public TimeSpan? Duration { get; set; }
        public TimeSpan? RefreshInterval { get; set; }
        public TimeSpan? InnerItemDuration { get; set; }
        public List<InnerItemLink> InnerItemLinks { get; set; }
    }
}
