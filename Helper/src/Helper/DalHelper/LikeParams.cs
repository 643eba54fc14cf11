namespace Helper.DalHelper
{
    /// <summary>
    /// like sorgusu yapmak için
    /// </summary>
    public enum LikeParams
    {
        /// <summary>
        /// Selects where the search text sits in a LIKE pattern: at the start, at the end, or
        /// anywhere.
        /// </summary>
        StartWith,
        EndWith,
        Include
    }
}
