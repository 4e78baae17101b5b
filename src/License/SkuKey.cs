/*
 * One licence entry name split into its fields (see SOLNOTECLicenseFiles.parse), and the licence
 * bundles that an entry may name. The bundle names are the product's own text, which is not here,
 * so the list is empty and no name counts as a bundle.
 */
namespace SOLNOTEC.License
{
    public class SkuKey
    {
        public string sku = string.Empty;
        public string key = string.Empty;
        public string id = string.Empty;
        public string version = string.Empty;
        public string bundle = string.Empty;
        public bool isEntry;
    }

    public static class SOLNOTECLicensePaths
    {
        public static readonly string[] cBundles = new string[0];
    }
}
