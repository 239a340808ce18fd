namespace Talrelor.Deployment.SetupHelper
{
    /// <summary>
    /// A firmware product found in a flash file.
    /// </summary>
    internal class Product
    {
        /// <summary>
        /// Gets or sets the product name of the flash header.
        /// </summary>
        public string ProductName { get; set; }

        /// <summary>
        /// Gets or sets the version of the flash header.
        /// </summary>
        public string ProductVersion { get; set; }

        /// <summary>
        /// Gets or sets the path of the flash file.
        /// </summary>
        public string SetupPath { get; set; }

        /// <summary>
        /// Gets or sets the short name, the flash file's name.
        /// </summary>
        public string ShortName { get; set; }

        /// <summary>
        /// Gets or sets the version of the flash file already installed, if any.
        /// </summary>
        public string ProductInstalledVersion { get; set; }

        /// <summary>
        /// Gets or sets the product code.
        /// </summary>
        public string ProductCode { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the firmware is to be deployed.
        /// </summary>
        public bool Selected { get; set; }
    }
}
