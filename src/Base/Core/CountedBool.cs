namespace Velletra.Base.Core
{
    /// <summary>
    /// A flag that counts its sets: it stays set until as many unsets have come.
    /// </summary>
    public class CountedBool
    {
        private int count;

        public bool IsSet
        {
            get
            {
                lock (this)
                {
                    return count > 0;
                }
            }
        }

        /// <summary>
        /// True when this set turned the flag on.
        /// </summary>
        public bool Set()
        {
            lock (this)
            {
                return count++ == 0;
            }
        }

        /// <summary>
        /// True when this unset turned the flag off; an unset flag stays unset.
        /// </summary>
        public bool Unset()
        {
            lock (this)
            {
                if (count == 0)
                    return false;
                return --count == 0;
            }
        }
    }
}
