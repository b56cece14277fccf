/*
 * Describes one monitor in a video wall. It holds the monitor's size, rotation angle, top and left
 * position, row and column, group id, screen name, function type and a reference to another
 * MonitorVideoWall.
 */
using AldeLix.DraroLio.Util.Enums;

namespace AldeLix.DraroLio.Models
{
    public class MonitorVideoWall
    {
        public string Id { get; set; }
        public string DisplayText { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Angle { get; set; }
        public int TopPosition { get; set; }
        public int LeftPosition { get; set; }
        public FunctionType FunctionType { get; set; }
        public bool IsRotated { get; set; }
        public int GroupId { get; set; }
        public string ScreenName { get; set; }
        public string IdMappingValue { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        /// <summary>
        /// This points to another instance of the same type, so monitors can refer to each other.
        /// </summary>
        public MonitorVideoWall MonitorRef { get; set; }
    }
}
