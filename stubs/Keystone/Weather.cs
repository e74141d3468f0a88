// Stand-in for the settings kit (a plain stand-in): the weather, one weather set for everywhere.
namespace Keystone
{
    // The weather at a place.
    public struct WeatherHere
    {
        // m/s; x east, y north, z up.
        public Vector3d Wind;
        // Each 0..1.
        public float Rain, Snow, Pellets;
    }

    // How the weather shades the light at a place.
    public struct WeatherShade
    {
        // The share of the sun's light and of the sky's light that comes through, and how grey the sky is.
        public float Sun, Sky, Grey;
        // Whether the weather dims the sun there.
        public bool SunDimmed;
    }

    public static class Weather
    {
        private static WeatherHere setHere;
        private static WeatherShade setShade;

        // Whether there is a weather; false until one is set.
        public static bool There { get; private set; }

        // Sets the weather: the same wind, falls and shade at every place and time.
        public static void Set(WeatherHere here, WeatherShade shade)
        {
            setHere = here;
            setShade = shade;
            There = true;
        }

        // No weather from now on.
        public static void Clear()
        {
            There = false;
        }

        // The weather at a latitude and longitude (degrees) of the body at a universal time.
        public static WeatherHere At(CelestialBody body, double lat, double lon, double ut)
        {
            return setHere;
        }

        // The shade on the light coming to a place (world position) from a direction.
        public static WeatherShade Shade(CelestialBody body, Vector3d at, Vector3d toLight, double ut)
        {
            return setShade;
        }
    }
}
