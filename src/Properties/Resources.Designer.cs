namespace Device_Controller.Properties
{
    /// <summary>
    /// The tray icons and LED images of SetDeviceLEDStatus, read from Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("Device_Controller.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Drawing.Icon GreenBtn
        {
            get { return ((global::System.Drawing.Icon)(ResourceManager.GetObject("GreenBtn"))); }
        }

        internal static global::System.Drawing.Icon RedBtn
        {
            get { return ((global::System.Drawing.Icon)(ResourceManager.GetObject("RedBtn"))); }
        }

        internal static global::System.Drawing.Bitmap GreenLed
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("GreenLed"))); }
        }

        internal static global::System.Drawing.Bitmap RedLed
        {
            get { return ((global::System.Drawing.Bitmap)(ResourceManager.GetObject("RedLed"))); }
        }
    }
}
