namespace einfo
{
    public class DBCache
    {
        /// <summary>How much of an object to load.</summary>
        public enum DBCacheLvlType
        {
            /// <summary>
            /// The members are numbered by their order, DBCTBasic 0 and DBCTAll 1.
            /// </summary>
            DBCTBasic,
            DBCTAll
        }
    }
}
