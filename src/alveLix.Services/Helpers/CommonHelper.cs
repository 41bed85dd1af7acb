namespace alveLix.Core.Helper
{
    /// <summary>
    /// Aliases given to the bidders and users of an auction
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// Alias of the n-th user (from 1) of a company: User 1, User 2, ...
        /// </summary>
        public static string GetUserAlias(int number)
        {
            return "User " + number;
        }

        /// <summary>
        /// Alias of the n-th bidder (from 1) of an auction: A, B, ..., Z, AA, AB, ...
        /// </summary>
        public static string GetCompanyAlias(int number)
        {
            // This is bijective base 26: the decrement before each letter makes 26 "Z" and 27
            // "AA", and 28 gives "AB". Zero or a negative number yields an empty string.
            string alias = string.Empty;
            while (number > 0)
            {
                number--;
                alias = (char)('A' + number % 26) + alias;
                number /= 26;
            }
            return alias;
        }
    }
}
