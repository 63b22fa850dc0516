namespace Braretro.Client.Controls
{
    /// <summary>
    /// The brand the host program shows in these dialogs. The host sets it once at start-up;
    /// empty or null image paths keep the dialogs' own images.
    /// </summary>
    public static class Branding
    {
        public static string BrandName { get; private set; } = string.Empty;
        public static string ProductName { get; private set; } = string.Empty;
        public static string CompanyName { get; private set; } = string.Empty;
        public static string IconPath { get; private set; }
        public static string HeaderImagePath { get; private set; }
        public static string LogoImagePath { get; private set; }

        public static void SetDefaults(string brandName, string productName, string companyName,
            string iconPath, string headerImagePath, string logoImagePath)
        {
            BrandName = brandName ?? string.Empty;
            ProductName = productName ?? string.Empty;
            CompanyName = companyName ?? string.Empty;
            IconPath = iconPath;
            HeaderImagePath = headerImagePath;
            LogoImagePath = logoImagePath;
        }
    }
}
