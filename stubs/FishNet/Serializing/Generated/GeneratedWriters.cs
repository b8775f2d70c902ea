// Stand-in for the writers FishNet's code generator adds to the game (FishNet.Serializing.Generated.GeneratedWriters___Internal), under the names src's decompiled RPC code calls.
namespace FishNet.Serializing.Generated
{
    public static class GeneratedWriters___Internal
    {
        public static void hsk(Writer writer, string[] value) => writer.WriteArray(value);
        public static void hsl(Writer writer, int[] value) => writer.WriteArray(value);
        public static void hsm(Writer writer, float[] value) => writer.WriteArray(value);
    }
}
