#region Using Directives


#endregion

namespace PelvaZa
{
    /// <summary>
    /// Defines the different vm launch options.
    /// </summary>
    public enum LaunchProduct
    {
        /// <summary>
        /// No explicit values are given, so the order fixes the numbers: BraretroDesktop is 0 and
        /// BraretroSandbox is 1.
        /// </summary>
        BraretroDesktop, BraretroSandbox
    }
}
