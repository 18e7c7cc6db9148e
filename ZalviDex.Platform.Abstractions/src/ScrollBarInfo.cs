/*
 * Holds scroll bar state and derives whether the view reaches the end.
 */
namespace ZalviDex.Platform.Abstractions
{
    public record ScrollBarInfo(int Position, int MinRange, int MaxRange, int PageSize)
    {
        /// <summary>
        /// True once the last visible item reaches MaxRange, e.g. Position 90, PageSize 10,
        /// MaxRange 99 gives 99 &lt;= 99.
        /// </summary>
        public bool IsAtBottom => MaxRange <= Position + PageSize - 1;
    }
}
