/*
 * Holds two values of one type as a start and an end.
 */
namespace Dalrenor.Core.Models;

public struct Range<T>
{
	public T Start { get; set; }

	public T End { get; set; }

	/// <summary>
	/// Stores both values as given, without comparing or reordering them.
	/// </summary>
	public Range(T start, T end)
	{
		Start = start;
		End = end;
	}
}
