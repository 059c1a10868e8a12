using System;

namespace printBarcodes
{ 
    /// <summary>
    /// Contains data used for printing barcodes
    /// </summary>
    public struct Serie4Print
    {
        /// <summary>
        /// Gets or sets the methodic
        /// </summary>
        public string Methodic { get; set; }

        /// <summary>
        /// Gets or sets the name of the device
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// Gets or sets the serie
        /// </summary>
        public string Serie { get; set; }

        /// <summary>
        /// Gets or sets the date before
        /// </summary>
        public DateTime DateBefore { get; set; }
    }
}
