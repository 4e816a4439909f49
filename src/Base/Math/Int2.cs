namespace Velletra.Base.Math
{
    /// <summary>
    /// A pair of integers, such as an image's width and height.
    /// </summary>
    public struct Int2
    {
        public int x;
        public int y;

        public Int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }
}
