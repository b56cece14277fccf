/*
 * Chooses whether start content is a playlist or a single app.
 */
namespace AldeLix.DraroLio.Util.Enums
{
    public enum StartContentOption
    {
        Playlist,
        SingleApp
    }
}
