/*
 * Holds an array of items together with a TotalCount stored separately as a long, so the count
 * need not equal Items.Length.
 */
namespace QuabeRia.Apps.Common.Models
{
	public class ItemsPaging<T>
	{
		public T[] Items { get; set; }
		public long TotalCount { get; set; }
	}
}
