/*
 * Defines the three SortOrder values a caller can choose between.
 */
namespace SelraRen.Enums
{
	public enum SortOrder
	{
		Asc,
		Desc,
		Date
	}
}
