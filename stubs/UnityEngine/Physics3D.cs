// Stand-in for Unity's UnityEngine.Collider and CharacterController (UnityEngine.PhysicsModule): src/ only turns a controller off and on around a teleport.
namespace UnityEngine
{
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }
    public sealed class CharacterController : Collider { }
}
