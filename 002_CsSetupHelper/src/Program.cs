using System;
using System.Resources;

namespace Talrelor.Deployment.SetupHelper
{
    /// <summary>
    /// The ICS Companion: configures or validates an ICS installation.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Gets the resource manager of the messages shown to the user.
        /// </summary>
        public static ResourceManager ResourceManager
        {
            get { return Properties.Resources.ResourceManager; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the Companion runs in DM mode,
        /// which leaves out the start and end banners of the validation.
        /// </summary>
        public static bool DmMode { get; set; }

        /// <summary>
        /// Starts the Companion: /validate validates the installation, otherwise it is
        /// configured, with the checksum files regenerated when /checksum is given.
        /// </summary>
        /// <param name="args">The command line switches.</param>
        [STAThread]
        public static void Main(string[] args)
        {
            bool validate = false;
            bool checksum = false;

            // Switches match whole arguments, ignoring case. Unknown ones are ignored, and order
            // does not matter.
            foreach (string arg in args)
            {
                if (string.Compare(arg, "/validate", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    validate = true;
                }
                else if (string.Compare(arg, "/checksum", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    checksum = true;
                }
                else if (string.Compare(arg, "/dm", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // DmMode is set during parsing, before either path below runs, so validation
                    // already sees it.
                    DmMode = true;
                }
            }

            // /validate wins. With it, /checksum has no effect.
            if (validate)
            {
                ValidateSystem.ValidateInstallConfiguration();
            }
            else
            {
                ConfigureSystem.ExecuteSystemConfiguration(checksum);
            }
        }
    }
}
