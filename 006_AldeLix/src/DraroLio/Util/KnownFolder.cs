/*
 * Names eleven standard user folders, such as Documents, Downloads and Pictures.
 */
namespace AldeLix.DraroLio.Util
{
    public enum KnownFolder
    {
        Contacts,
        Desktop,
        Documents,
        Downloads,
        Favorites,
        Links,
        Music,
        Pictures,
        SavedGames,
        SavedSearches,
        Videos
    }
}
