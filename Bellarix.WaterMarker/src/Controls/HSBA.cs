namespace Bellarix.WaterMarker.Controls
{	
    /// <summary>
    /// Structure to hold color data in HSB format
    /// </summary>
    public struct HSBA
    {
        /// <summary>
        /// Gets or sets the Hue value
        /// </summary>
        public double Hue
        {
            // Range 0 to 255, not degrees. ColorConverter scales 360 degrees down to 255.
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the saturation value
        /// </summary>
        public double Saturation
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the brightness value
        /// </summary>
        public double Brightness
        {
            get;
            set;
        }
        /// <summary>
        /// Gets or sets the alpha(opacity) value
        /// </summary>
        public double Alpha
        {
            // Range 0 to 255. FromHSB clamps it to that range.
            get;
            set;
        }
    }
}
