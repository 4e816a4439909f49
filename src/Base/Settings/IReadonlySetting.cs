namespace Velletra.Base.Settings
{
    /// <summary>
    /// A setting that its holder may only read.
    /// </summary>
    public interface IReadonlySetting<T>
    {
    }
}
