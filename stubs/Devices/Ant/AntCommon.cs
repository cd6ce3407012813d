// Stand-in for the ANT stick's managed library, which no package registry serves: no stick is
// ever detected.
namespace ANT_Managed_Library
{
    public static class ANT_Common
    {
        public static int getNumDetectedUSBDevices() => 0;
    }
}
