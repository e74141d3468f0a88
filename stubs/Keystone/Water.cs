// Stand-in for the settings kit (a plain stand-in): the shared source of water heights.
namespace Keystone
{
    // What a mod that knows the water's height offers other mods.
    public interface IWater
    {
        string Name { get; }
        float HeightAt(Vector3d world);
    }

    public static class Water
    {
        // The one provider of water heights; null until a mod gives one.
        public static IWater Provider { get; set; }
    }
}
